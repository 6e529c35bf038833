// Stand-in for the Katana (Microsoft.Owin) packages (not served here): only the members Chime calls.
using System;
using Microsoft.Owin.Builder;
using AppFunc = System.Func<System.Collections.Generic.IDictionary<string, object>, System.Threading.Tasks.Task>;

namespace Owin
{
    public static class MapExtensions
    {
        public static IAppBuilder Map(this IAppBuilder app, string pathMatch, Action<IAppBuilder> configuration)
        {
            var branch = app.New();
            configuration(branch);
            // pathMatch is not checked here; Katana rejects one ending in a slash.
            return app.Use(typeof(MapMiddleware), pathMatch, (AppFunc)branch.Build(typeof(AppFunc)));
        }
    }
}
