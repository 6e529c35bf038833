// Stand-in for the Katana (Microsoft.Owin) packages (not served here): only the members Chime calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Owin;
using AppFunc = System.Func<System.Collections.Generic.IDictionary<string, object>, System.Threading.Tasks.Task>;

namespace Microsoft.Owin.Builder
{
    /// <summary>
    /// Collects middleware: an OwinMiddleware type (constructor: next, args...), a type with a constructor (AppFunc next, args...)
    /// and an Invoke(environment) method, or a Func&lt;AppFunc, AppFunc&gt;. Build returns the pipeline as an AppFunc ending in 404.
    /// </summary>
    internal class AppBuilder : IAppBuilder
    {
        private readonly List<Func<AppFunc, AppFunc>> _components = new List<Func<AppFunc, AppFunc>>();

        public AppBuilder(IDictionary<string, object> properties)
        {
            Properties = properties;
        }

        public IDictionary<string, object> Properties { get; }

        public IAppBuilder New() => new AppBuilder(Properties);

        /// <summary>
        /// Only a Func&lt;AppFunc, AppFunc&gt; or a Type is accepted; anything else throws
        /// ArgumentException. Katana's AppBuilder also takes middleware instances and delegates of
        /// other shapes.
        /// </summary>
        public IAppBuilder Use(object middleware, params object[] args)
        {
            _components.Add(ToComponent(middleware, args ?? new object[0]));
            return this;
        }

        /// <summary>
        /// The returnType argument is ignored, so an AppFunc is returned every time; Katana's
        /// AppBuilder converts the built pipeline to the requested delegate type.
        /// </summary>
        public object Build(Type returnType)
        {
            AppFunc app = env =>
            {
                env["owin.ResponseStatusCode"] = 404;
                return Task.FromResult(0);
            };
            for (var i = _components.Count - 1; i >= 0; i--)
            {
                app = _components[i](app);
            }
            return app;
        }

        private static Func<AppFunc, AppFunc> ToComponent(object middleware, object[] args)
        {
            if (middleware is Func<AppFunc, AppFunc> component)
            {
                return component;
            }
            if (!(middleware is Type type))
            {
                throw new ArgumentException("Unsupported middleware: " + middleware, nameof(middleware));
            }
            var ctor = type.GetConstructors().First(c => c.GetParameters().Length == args.Length + 1);
            if (typeof(OwinMiddleware).IsAssignableFrom(type))
            {
                return next =>
                {
                    var instance = (OwinMiddleware)ctor.Invoke(new object[] { new AppFuncMiddleware(next) }.Concat(args).ToArray());
                    return env => instance.Invoke(new OwinContext(env));
                };
            }
            var invoke = type.GetMethod("Invoke", new[] { typeof(IDictionary<string, object>) });
            return next => (AppFunc)Delegate.CreateDelegate(typeof(AppFunc), ctor.Invoke(new object[] { next }.Concat(args).ToArray()), invoke);
        }

        private class AppFuncMiddleware : OwinMiddleware
        {
            private readonly AppFunc _next;

            public AppFuncMiddleware(AppFunc next)
                : base(null)
            {
                _next = next;
            }

            public override Task Invoke(IOwinContext context) => _next(context.Environment);
        }
    }
}
