/*
 * Registers a callback that runs just before the response headers are sent, then passes the
 * request on. The settings are read again for every response, and the indexer assignments replace
 * any value set further down the pipeline.
 */
using System;
using System.Threading.Tasks;
using Chime.Settings;
using Microsoft.Owin;

namespace ChimeSH.Startup
{
    /// <summary>
    /// Adds the HTTP headers every response carries: no caching when WebServer.CacheDisabled is set, and with
    /// Security.EnableSecureHeaders the browser security headers and the CSRF cookie that <see cref="NancyLatest.Csrf"/> checks.
    /// </summary>
    public class HTTPHeaderMiddleware : OwinMiddleware
    {
        public HTTPHeaderMiddleware(OwinMiddleware next)
            : base(next)
        {
        }

        public override Task Invoke(IOwinContext context)
        {
            // This must be registered before Next runs, because the headers can be sent while the
            // rest of the pipeline writes the body.
            context.Response.OnSendingHeaders(state =>
            {
                var headers = context.Response.Headers;
                if (ChimeSettings.WebServer.CacheDisabled)
                {
                    headers["Cache-Control"] = "no-cache, no-store, must-revalidate";
                    headers["Pragma"] = "no-cache";
                    headers["Expires"] = "0";
                }
                if (ChimeSettings.Security.EnableSecureHeaders)
                {
                    headers["X-Content-Type-Options"] = "nosniff";
                    headers["X-XSS-Protection"] = "1; mode=block";
                    headers["Referrer-Policy"] = "strict-origin-when-cross-origin";
                    if (context.Request.IsSecure)
                    {
                        headers["Strict-Transport-Security"] = "max-age=31536000";
                    }
                    // The token is issued only when the request has no non-empty CSRF cookie, so
                    // an existing token stays the same across requests.
                    if (NancyLatest.Csrf.GetCookieToken(context.Request.Headers["Cookie"]) == null)
                    {
                        // The secure flag is added only on HTTPS requests, so the cookie still
                        // reaches the server over plain HTTP.
                        headers.Append("Set-Cookie", NancyLatest.Csrf.CookieName + "=" + Guid.NewGuid().ToString("N") + "; path=/; SameSite=Strict" + (context.Request.IsSecure ? "; secure" : string.Empty));
                    }
                }
            }, null);
            return Next.Invoke(context);
        }
    }
}
