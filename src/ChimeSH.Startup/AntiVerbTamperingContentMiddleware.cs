/*
 * Rejects any request whose path contains "/content/" unless its method is GET; all other requests
 * pass to the next OWIN middleware unchanged.
 */
using System;
using System.Threading.Tasks;
using log4net;
using Microsoft.Owin;

namespace ChimeSH.Startup
{
    public class AntiVerbTamperingContentMiddleware : OwinMiddleware
    {
        private static readonly ILog Log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public AntiVerbTamperingContentMiddleware(OwinMiddleware next)
            : base(next)
        {
        }

        public override async Task Invoke(IOwinContext context)
        {
            // The path is lowercased, so "/Content/" and "/CONTENT/" also match, while the method
            // comparison below is case-sensitive and only an exact "GET" passes. HEAD and OPTIONS
            // are rejected as well.
            string path = (context.Request.Path.Value ?? string.Empty).ToLowerInvariant();

            if (path.Contains("/content/") && context.Request.Method != "GET")
            {
                // HTTP response status code 400: Bad request
                context.Response.StatusCode = 400;
                // Returning without calling Next ends the pipeline here, so later middleware never
                // sees the rejected request.
                return;
            }

            await Next.Invoke(context);
        }
    }
}
