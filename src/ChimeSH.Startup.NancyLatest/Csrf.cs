using System;
using System.Linq;
using Microsoft.Owin;
using Nancy;
using Nancy.Owin;

namespace ChimeSH.Startup.NancyLatest
{
    /// <summary>
    /// Cross-site request forgery check by double submit: the token of the CSRF cookie (set by <see cref="HTTPHeaderMiddleware"/>)
    /// must come back in the X-CSRF-Token header or the NCSRF form field.
    /// </summary>
    public static class Csrf
    {
        /// <summary>
        /// The same name serves as the cookie name and as the form field that ValidateCsrfToken
        /// falls back to.
        /// </summary>
        public const string CookieName = "NCSRF";

        /// <summary>The value of a cookie (by default the CSRF cookie) in a Cookie request header, or null.</summary>
        public static string GetCookieToken(string cookieHeader, string name = CookieName) => (cookieHeader ?? string.Empty).Split(';').Select(c => c.Trim())
            .Where(c => c.StartsWith(name + "=", StringComparison.Ordinal)).Select(c => Uri.UnescapeDataString(c.Substring(name.Length + 1))).FirstOrDefault(c => c.Length > 0);

        /// <summary>Throws when the request's CSRF token is missing or does not match its cookie.</summary>
        public static void ValidateCsrfToken(INancyModule module)
        {
            // Headers are read from the OWIN environment, so the raw Cookie header is parsed with
            // GetCookieToken.
            var headers = new OwinContext(module.Context.GetOwinEnvironment()).Request.Headers;
            var cookie = GetCookieToken(headers["Cookie"]);
            // The form field is read only when the X-CSRF-Token header is absent.
            var token = headers["X-CSRF-Token"] ?? (string)module.Context.Request.Form[CookieName];
            // A request without a non-empty CSRF cookie always fails.
            if (cookie == null || token != cookie)
            {
                throw new InvalidOperationException("CSRF token missing or invalid");
            }
        }
    }
}
