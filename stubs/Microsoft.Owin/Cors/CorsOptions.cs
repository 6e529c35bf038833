// Stand-in for the Katana (Microsoft.Owin) packages (not served here): only the members Chime calls.
namespace Microsoft.Owin.Cors
{
    public class CorsOptions
    {
        /// <summary>Any origin, method and header, with credentials.</summary>
        public static CorsOptions AllowAll => new CorsOptions();
    }
}
