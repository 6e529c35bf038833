// Stand-in for the Katana (Microsoft.Owin) packages (not served here): only the members Chime calls.
using System.Threading.Tasks;
using System.Web.Cors;

namespace Microsoft.Owin.Cors
{
    public class CorsOptions
    {
        /// <summary>Any origin, method and header, with credentials.</summary>
        public static CorsOptions AllowAll => new CorsOptions
        {
            PolicyProvider = new CorsPolicyProvider
            {
                PolicyResolver = request => Task.FromResult(new CorsPolicy { AllowAnyOrigin = true, AllowAnyHeader = true, AllowAnyMethod = true, SupportsCredentials = true })
            }
        };

        public CorsPolicyProvider PolicyProvider { get; set; }
    }
}
