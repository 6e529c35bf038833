// Stand-in for the Katana (Microsoft.Owin) packages (not served here): only the members Chime calls.
using System;

namespace Microsoft.Owin.Security.Cookies
{
    public class CookieAuthenticationOptions : AuthenticationOptions
    {
        public CookieAuthenticationOptions()
            : base(CookieAuthenticationDefaults.AuthenticationType)
        {
        }

        /// <summary>Defaults to ".AspNet." and the authentication type.</summary>
        public string CookieName { get; set; }

        public CookieSecureOption CookieSecure { get; set; } = CookieSecureOption.SameAsRequest;

        public bool CookieHttpOnly { get; set; } = true;

        public TimeSpan ExpireTimeSpan { get; set; } = TimeSpan.FromDays(14);

        public bool SlidingExpiration { get; set; } = true;
    }
}
