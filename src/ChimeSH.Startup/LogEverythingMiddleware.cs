/*
 * An OWIN middleware that logs traffic and absorbs downstream exceptions. When verbose logging is
 * on, it writes one entry for the request (server and client endpoints, method, URI and headers)
 * to the "HttpLogger" logger before passing the call on. After the rest of the pipeline returns,
 * it writes a matching entry for the response. Exceptions from later components never propagate
 * past it: ObjectDisposedException is ignored and any other exception is logged.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using Chime.Settings;
using Chime.Utils;
using log4net;
using Microsoft.Owin;

namespace ChimeSH.Startup
{
    public class LogEverythingMiddleware : OwinMiddleware
    {
        private static readonly ILog Log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        private static readonly ILog HttpLogger = LogManager.GetLogger("HttpLogger");

        public LogEverythingMiddleware(OwinMiddleware next)
            : base(next)
        {
        }

        public override async Task Invoke(IOwinContext context)
        {
            // The setting is read again after the call, so a change made while the request runs
            // can log only one of the two halves.
            if (ChimeSettings.Logging.VerboseLoggingEnabled)
            {
                LogRequest(context);
            }

            try
            {
                // Startup registers this middleware ahead of the header, HTTPS, authentication,
                // SignalR and Nancy components, so this await covers all of them.
                await Next.Invoke(context);
            }
            catch (ObjectDisposedException)
            {
                // NBD, happens a lot
            }
            catch (Exception ex)
            {
                // The exception is not rethrown, so earlier middleware sees a normal completion
                // and the response logging below still runs.
                Log.Error($"Exception in {ex.TargetSite.Name}", ex);
            }

            if (ChimeSettings.Logging.VerboseLoggingEnabled)
            {
                // Logged after downstream work so the status code and headers are the final ones.
                LogResponse(context);
            }
        }

        private static void LogResponse(IOwinContext context)
        {
            // Log Http responses

            StringBuilder sb = new StringBuilder();
            foreach (var responseHeader in context.Response.Headers)
            {
                // Each header becomes one line such as "\t\tContent-Type : <value>", with
                // Stringify turning the header's value array into text.
                sb.Append("\t\t" + responseHeader.Key + " : " + responseHeader.Value.Stringify() + "\n");
            }

            // The three format parts form one Debug entry, e.g. "RESPONSE / server <local ip>:443
            // GET 200 OK <uri> / client <remote ip>:<port> / Headers: ...".
            HttpLogger.Debug(string.Format("\nRESPONSE\n\tserver {0}:{1} {2} ", context.Request.LocalIpAddress,
                context.Request.LocalPort, context.Request.Method)
                + string.Format("{0} {1} {2}\n", context.Response.StatusCode,
                    context.Response.ReasonPhrase, context.Request.Uri)
                + string.Format("\tclient {0}:{1}\n\tHeaders:\n{2}", context.Request.RemoteIpAddress,
                    context.Request.RemotePort, sb));
        }

        private static void LogRequest(IOwinContext context)
        {
            // Log Http requests

            StringBuilder sb = new StringBuilder();
            foreach (var requestHeader in context.Request.Headers)
            {
                sb.Append("\t\t" + requestHeader.Key + " : " + requestHeader.Value.Stringify() + "\n");
            }

            // Same layout as the response entry, but without the status code and reason phrase.
            HttpLogger.Debug(string.Format(
                "\nREQUEST\n\tserver {0}:{1} {2} {3}\n",
                context.Request.LocalIpAddress,
                context.Request.LocalPort,
                context.Request.Method,
                context.Request.Uri
            ) + string.Format(
                "\tclient {0}:{1}\n\tHeaders:\n{2}",
                context.Request.RemoteIpAddress,
                context.Request.RemotePort,
                sb
            ));
        }
    }
}
