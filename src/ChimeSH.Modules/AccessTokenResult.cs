/*
 * Wraps an OAuth access token, refresh token and expiry time, or the exception raised while
 * getting them, built either from cached authentication properties or from an OpenID Connect token
 * response. IsExpired and WillExpire compare Expires with local time, and both stay false when no
 * expiry could be parsed.
 */
using System;
using System.Globalization;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using Microsoft.Owin.Security;


namespace ChimeSH.Modules
{
    public class AccessTokenResult
    {

        /// <summary>
        /// Reading a missing key from the properties dictionary throws, while an unparsable
        /// expires_at just leaves Expires null.
        /// </summary>
        public AccessTokenResult(AuthenticationProperties properties)
        {
            AccessToken = properties.Dictionary["access_token"];
            RefreshToken = properties.Dictionary["refresh_token"];
            if (DateTime.TryParse(properties.Dictionary["expires_at"],out var logontime))
            {
                Expires = logontime;
            }
        }

        public AccessTokenResult(Exception exception)
        {
            Error = exception;
        }

        public AccessTokenResult(OpenIdConnectMessage message)
        {

            if (string.IsNullOrEmpty(message.AccessToken))
            {
                throw new InvalidOperationException("No access_token received");
            }
            if (string.IsNullOrEmpty(message.RefreshToken))
            {
                throw new InvalidOperationException("No refresh token received");
            }

            AccessToken = message.AccessToken;
            RefreshToken = message.RefreshToken;
            // ExpiresIn counts seconds from now, so "3600" gives an expiry one hour after this
            // call.
            if (Int32.TryParse(message.ExpiresIn, NumberStyles.Integer, CultureInfo.InvariantCulture, out var expires_in))
            {
                var logontime = DateTime.Now + TimeSpan.FromSeconds(expires_in);
                Expires = logontime;
            }
        }

        public string AccessToken { get; }
        public string RefreshToken { get; }
        
        public DateTime? Expires { get; }

        public bool IsExpired => Expires != null && Expires < DateTime.Now;
        /// <summary>
        /// True from five minutes before expiry onward, so callers can refresh ahead of time.
        /// </summary>
        public bool WillExpire => Expires != null && Expires < DateTime.Now.AddMinutes(5);

        public Exception Error { get; }
        public bool IsError => Error != null;

        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
    }
}
