// Stand-in for Nancy.Owin (not served here): only the members Chime calls.
using System;
using Nancy.Owin;
using AppFunc = System.Func<System.Collections.Generic.IDictionary<string, object>, System.Threading.Tasks.Task>;

namespace Owin
{
    public static class AppBuilderExtensions
    {
        /// <summary>Ends the pipeline with Nancy: every request that reaches it is answered by the Nancy modules.</summary>
        public static IAppBuilder UseNancy(this IAppBuilder app) => app.Use(new Func<AppFunc, AppFunc>(next => NancyMiddleware.Invoke));
    }
}
