// Stand-in for the Katana (Microsoft.Owin) packages (not served here): only the members Chime calls.
using System;
using System.Collections.Generic;
using System.Reflection;
using Microsoft.Owin.Builder;
using Microsoft.Owin.Host.HttpListener;
using Owin;
using AppFunc = System.Func<System.Collections.Generic.IDictionary<string, object>, System.Threading.Tasks.Task>;

namespace Microsoft.Owin.Hosting
{
    public static class WebApp
    {
        /// <summary>Runs TStartup.Configuration(IAppBuilder) and serves the pipeline on the URLs; dispose to stop.</summary>
        public static IDisposable Start<TStartup>(StartOptions options)
        {
            var listener = new OwinHttpListener();
            var app = new AppBuilder(new Dictionary<string, object>());
            app.Properties[typeof(OwinHttpListener).FullName] = listener;
            typeof(TStartup).GetMethod("Configuration", new[] { typeof(IAppBuilder) }).Invoke(Activator.CreateInstance(typeof(TStartup)), new object[] { app });
            try
            {
                listener.Start(options.Urls, (AppFunc)app.Build(typeof(AppFunc)), app);
            }
            catch (Exception ex)
            {
                listener.Dispose();
                throw new TargetInvocationException(ex);
            }
            return listener;
        }
    }
}
