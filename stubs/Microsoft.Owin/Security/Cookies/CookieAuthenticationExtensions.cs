// Stand-in for the Katana (Microsoft.Owin) packages (not served here): only the members Chime calls.
using Microsoft.Owin.Security.Cookies;

namespace Owin
{
    public static class CookieAuthenticationExtensions
    {
        public static IAppBuilder UseCookieAuthentication(this IAppBuilder app, CookieAuthenticationOptions options)
        {
            // Unlike Katana, this stub does not call UseStageMarker(PipelineStage.Authenticate)
            // after Use, so no pipeline stage is marked.
            return app.Use(typeof(CookieAuthenticationMiddleware), app, options);
        }
    }
}
