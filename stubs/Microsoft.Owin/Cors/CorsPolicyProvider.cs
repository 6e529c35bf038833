// Stand-in for the Katana (Microsoft.Owin) packages (not served here): only the members Chime calls.
using System;
using System.Threading.Tasks;
using System.Web.Cors;

namespace Microsoft.Owin.Cors
{
    /// <summary>Gives the CORS policy for a request.</summary>
    public class CorsPolicyProvider
    {
        public Func<OwinRequest, Task<CorsPolicy>> PolicyResolver { get; set; }
    }
}
