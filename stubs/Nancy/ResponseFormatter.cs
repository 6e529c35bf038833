// Stand-in for Nancy 1.x (not served here): only the members Chime calls.
using Nancy.Responses;

namespace Nancy
{
    /// <summary>The module's Response property: builds responses relative to the site's base path.</summary>
    public class ResponseFormatter
    {
        private readonly INancyModule _module;

        public ResponseFormatter(INancyModule module)
        {
            _module = module;
        }

        /// <summary>Redirects to the location; a leading ~ stands for the base path the site is served under.</summary>
        public Response AsRedirect(string location, RedirectResponse.RedirectType type = RedirectResponse.RedirectType.SeeOther)
            => new RedirectResponse(location.StartsWith("~") ? _module.Context.Request.Url.BasePath + location.Substring(1) : location, type);
    }
}
