// Stand-in for Nancy 1.x (not served here): only the members Chime calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using Nancy.Bootstrapper;
using Nancy.ErrorHandling;
using Nancy.Responses;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Nancy
{
    /// <summary>
    /// Answers a request: files under Content/ (Nancy's default static content), else the best matching route of the
    /// modules found among the loaded classes (404 if no route has the path, 405 if none has the method).
    /// </summary>
    internal static class NancyEngine
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private static readonly Lazy<List<Route>> Routes = new Lazy<List<Route>>(FindRoutes);

        public static async Task<Response> HandleRequest(NancyContext context)
        {
            try
            {
                return await Dispatch(context);
            }
            catch (Exception e)
            {
                var error = e is TargetInvocationException && e.InnerException != null ? e.InnerException : e;
                Log.Error($"Exception in {context.Request.Method} {context.Request.Url}: {error.Message}", error);
                // The 500 answer is plain text carrying the exception message and no OnError hooks
                // run, unlike Nancy, which passes the error through its error pipeline and status
                // code handlers.
                return Text(HttpStatusCode.InternalServerError, "500 Internal Server Error: " + error.Message);
            }
        }

        private static async Task<Response> Dispatch(NancyContext context)
        {
            var method = context.Request.Method.ToUpperInvariant();
            method = method == "HEAD" ? "GET" : method;
            var segments = Route.Split(context.Request.Url.Path);
            if (method == "GET" && segments.Length > 1 && segments[0].Equals("Content", StringComparison.OrdinalIgnoreCase))
            {
                var file = RootPath.Find(context.Request.Url.Path);
                if (file != null)
                {
                    return new StreamResponse(() => File.OpenRead(file), MimeTypes.GetMimeType(file));
                }
            }
            var matches = Routes.Value.Select(r => new { route = r, parameters = r.Match(segments) }).Where(m => m.parameters != null).ToList();
            var best = matches.Where(m => m.route.Method == method).OrderByDescending(m => m.route.Score).FirstOrDefault();
            if (best == null)
            {
                if (matches.Count == 0)
                {
                    return Text(HttpStatusCode.NotFound, "404 Not Found: " + context.Request.Url.Path);
                }
                var notAllowed = Text(HttpStatusCode.MethodNotAllowed, "405 Method Not Allowed");
                notAllowed.Headers["Allow"] = string.Join(", ", matches.Select(m => m.route.Method).Distinct());
                return notAllowed;
            }
            // Each request gets a fresh module built by its parameterless constructor, whereas
            // Nancy builds modules through its container, which can inject constructor arguments.
            var module = (NancyModule)Activator.CreateInstance(best.route.ModuleType);
            module.Context = context;
            context.Parameters = best.parameters;
            try
            {
                // Only the module's Before hooks run in this stub; its After hooks are never
                // called, unlike Nancy.
                var response = module.Before.Select(hook => hook(context)).FirstOrDefault(r => r != null);
                return response ?? ToResponse(await module.Routes[best.route.Index].Item3(best.parameters, CancellationToken.None));
            }
            catch (RouteExecutionEarlyExitException e)
            {
                return e.Response;
            }
        }

        private static Response ToResponse(object result)
        {
            switch (result)
            {
                case null:
                    return new Response();
                case Response response:
                    return response;
                case HttpStatusCode statusCode:
                    return statusCode;
                case int statusCode:
                    return statusCode;
                case string text:
                    return text;
                default:
                    // Any other result is always sent as camelCase JSON here, whereas Nancy picks
                    // the format by content negotiation.
                    return new Response
                    {
                        ContentType = "application/json",
                        Contents = JsonContents(result)
                    };
            }
        }

        private static Action<Stream> JsonContents(object model) => stream =>
        {
            var writer = new StreamWriter(stream);
            new JsonSerializer { ContractResolver = new CamelCasePropertyNamesContractResolver() }.Serialize(writer, model);
            writer.Flush();
        };

        private static Response Text(HttpStatusCode statusCode, string text)
        {
            Response response = text;
            response.StatusCode = statusCode;
            response.ContentType = "text/plain; charset=utf-8";
            return response;
        }

        private static List<Route> FindRoutes()
        {
            var routes = new List<Route>();
            foreach (var type in AppDomainAssemblyTypeScanner.TypesOf<NancyModule>())
            {
                try
                {
                    var module = (NancyModule)Activator.CreateInstance(type);
                    routes.AddRange(module.Routes.Select((r, i) => new Route(r.Item1, r.Item2, type, i)));
                }
                catch (Exception e)
                {
                    Log.Error($"Module {type.FullName} could not be built, its routes are left out: {e.GetBaseException().Message}", e);
                }
            }
            Log.Info($"{routes.Count} routes in {routes.Select(r => r.ModuleType).Distinct().Count()} modules");
            return routes;
        }
    }
}
