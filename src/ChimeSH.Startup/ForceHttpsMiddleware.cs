using System.Threading.Tasks;
using Chime.Settings;
using Microsoft.Owin;

namespace ChimeSH.Startup
{
    /// <summary>With WebServer.ForceHttps set (and an HTTPS address configured), redirects plain HTTP requests to the same URL over HTTPS.</summary>
    public class ForceHttpsMiddleware : OwinMiddleware
    {
        public ForceHttpsMiddleware(OwinMiddleware next)
            : base(next)
        {
        }

        public override Task Invoke(IOwinContext context)
        {
            // The request passes on when forcing is off, when it is already HTTPS, or when no
            // HTTPS address is set.
            if (!ChimeSettings.WebServer.ForceHttps || context.Request.IsSecure || string.IsNullOrEmpty(ChimeSettings.WebServer.BaseHttpsUrl))
            {
                return Next.Invoke(context);
            }
            // The host comes from the configured FQDN, not the request's Host header. Path and
            // query are kept, and the pipeline stops here.
            context.Response.Redirect("https://" + ChimeSettings.WebServer.GetFQDN() + context.Request.Uri.PathAndQuery);
            return Task.FromResult(0);
        }
    }
}
