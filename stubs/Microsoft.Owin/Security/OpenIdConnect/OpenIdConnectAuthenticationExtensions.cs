// Stand-in for the Katana (Microsoft.Owin) packages (not served here): only the members Chime calls.
using Microsoft.Owin.Security.OpenIdConnect;

namespace Owin
{
    public static class OpenIdConnectAuthenticationExtensions
    {
        public static IAppBuilder UseOpenIdConnectAuthentication(this IAppBuilder app, OpenIdConnectAuthenticationOptions options)
        {
            return app.Use(typeof(OpenIdConnectAuthenticationMiddleware), app, options);
        }
    }
}
