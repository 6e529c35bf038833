// Stand-in for the Katana (Microsoft.Owin) packages (not served here): only the members Chime calls.
using System.Threading.Tasks;

namespace Microsoft.Owin.Cors
{
    /// <summary>Answers preflight requests and marks cross-origin responses as allowed (the CorsOptions.AllowAll policy).</summary>
    internal class CorsMiddleware : OwinMiddleware
    {
        public CorsMiddleware(OwinMiddleware next, CorsOptions options)
            : base(next)
        {
        }

        public override Task Invoke(IOwinContext context)
        {
            var request = context.Request;
            var origin = request.Headers["Origin"];
            if (origin == null)
            {
                return Next.Invoke(context);
            }
            var headers = context.Response.Headers;
            headers["Access-Control-Allow-Origin"] = origin;
            headers["Access-Control-Allow-Credentials"] = "true";
            var method = request.Headers["Access-Control-Request-Method"];
            if (request.Method != "OPTIONS" || method == null)
            {
                return Next.Invoke(context);
            }
            headers["Access-Control-Allow-Methods"] = method;
            if (request.Headers["Access-Control-Request-Headers"] != null)
            {
                headers["Access-Control-Allow-Headers"] = request.Headers["Access-Control-Request-Headers"];
            }
            context.Response.StatusCode = 200;
            return Task.FromResult(0);
        }
    }
}
