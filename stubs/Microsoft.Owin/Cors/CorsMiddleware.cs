// Stand-in for the Katana (Microsoft.Owin) packages (not served here): only the members Chime calls.
using System.Threading.Tasks;

namespace Microsoft.Owin.Cors
{
    /// <summary>Answers preflight requests and marks cross-origin responses from an origin that the options' policy allows as allowed.</summary>
    internal class CorsMiddleware : OwinMiddleware
    {
        private readonly CorsOptions _options;

        public CorsMiddleware(OwinMiddleware next, CorsOptions options)
            : base(next)
        {
            _options = options;
        }

        public override async Task Invoke(IOwinContext context)
        {
            var request = context.Request;
            var origin = request.Headers["Origin"];
            if (origin == null)
            {
                await Next.Invoke(context);
                return;
            }
            var policy = await _options.PolicyProvider.PolicyResolver(request);
            // With AllowAnyOrigin this stub echoes the request's origin, but Katana's CORS engine
            // sends * unless the policy supports credentials.
            var allowed = policy.AllowAnyOrigin || policy.Origins.Contains(origin);
            var headers = context.Response.Headers;
            if (allowed)
            {
                headers["Access-Control-Allow-Origin"] = origin;
                if (policy.SupportsCredentials)
                {
                    headers["Access-Control-Allow-Credentials"] = "true";
                }
            }
            var method = request.Headers["Access-Control-Request-Method"];
            if (request.Method != "OPTIONS" || method == null)
            {
                await Next.Invoke(context);
                return;
            }
            if (allowed && policy.AllowAnyMethod)
            {
                headers["Access-Control-Allow-Methods"] = method;
            }
            if (allowed && policy.AllowAnyHeader && request.Headers["Access-Control-Request-Headers"] != null)
            {
                headers["Access-Control-Allow-Headers"] = request.Headers["Access-Control-Request-Headers"];
            }
            context.Response.StatusCode = 200;
        }
    }
}
