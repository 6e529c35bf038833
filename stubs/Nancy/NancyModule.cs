// Stand-in for Nancy 1.x (not served here): only the members Chime calls.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Nancy.ViewEngines;

namespace Nancy
{
    /// <summary>Base of the route modules: the constructor registers routes; one instance serves one request.</summary>
    public abstract class NancyModule : INancyModule
    {
        internal readonly List<Tuple<string, string, Func<object, CancellationToken, Task<object>>>> Routes = new List<Tuple<string, string, Func<object, CancellationToken, Task<object>>>>();

        protected NancyModule() : this(string.Empty)
        {
        }

        protected NancyModule(string modulePath)
        {
            ModulePath = modulePath ?? string.Empty;
            Get = new RouteBuilder("GET", this);
            Post = new RouteBuilder("POST", this);
            Put = new RouteBuilder("PUT", this);
            Delete = new RouteBuilder("DELETE", this);
            View = new ViewRenderer(this);
            Response = new ResponseFormatter(this);
        }

        public string ModulePath { get; }
        public RouteBuilder Get { get; }
        public RouteBuilder Post { get; }
        public RouteBuilder Put { get; }
        public RouteBuilder Delete { get; }
        public ViewRenderer View { get; }
        public ResponseFormatter Response { get; }
        public NancyContext Context { get; set; }
        public Request Request => Context?.Request;
        public dynamic ViewBag => Context?.ViewBag;
        /// <summary>
        /// A plain list of hooks, unlike Nancy, whose module Before is a BeforePipeline.
        /// </summary>
        public IList<Func<NancyContext, Response>> Before { get; } = new List<Func<NancyContext, Response>>();

        public class RouteBuilder
        {
            private readonly string _method;
            private readonly NancyModule _module;

            public RouteBuilder(string method, NancyModule module)
            {
                _method = method;
                _module = module;
            }

            public Func<dynamic, dynamic> this[string path]
            {
                set => Add(path, (parameters, token) => Task.FromResult((object)value(parameters)));
            }

            public Func<dynamic, CancellationToken, Task<dynamic>> this[string path, bool runAsync]
            {
                set => Add(path, (parameters, token) => value(parameters, token));
            }

            private void Add(string path, Func<object, CancellationToken, Task<object>> action)
                => _module.Routes.Add(Tuple.Create(_method, _module.ModulePath.TrimEnd('/') + "/" + path.TrimStart('/'), action));
        }

        public class ViewRenderer
        {
            private readonly INancyModule _module;

            public ViewRenderer(INancyModule module)
            {
                _module = module;
            }

            public Response this[string viewName] => this[viewName, null];

            /// <summary>
            /// Renders at once and returns a Response, unlike Nancy 1.x, whose view indexers return
            /// a Negotiator that renders later during content negotiation.
            /// </summary>
            public Response this[string viewName, object model] => ViewFactory.RenderView(viewName, model, _module.Context);
        }
    }
}
