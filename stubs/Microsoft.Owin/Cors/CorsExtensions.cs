// Stand-in for the Katana (Microsoft.Owin) packages (not served here): only the members Chime calls.
using Microsoft.Owin.Cors;

namespace Owin
{
    public static class CorsExtensions
    {
        public static IAppBuilder UseCors(this IAppBuilder app, CorsOptions options)
        {
            return app.Use(typeof(CorsMiddleware), options);
        }
    }
}
