// Stand-in for Nancy 1.x (not served here): only the members Chime calls.
using System;
using System.Globalization;
using System.Net;

namespace Nancy
{
    public class NancyCookie
    {
        public NancyCookie(string name, string value, bool httpOnly, bool secure, DateTime? expires)
        {
            Name = name;
            Value = value;
            HttpOnly = httpOnly;
            Secure = secure;
            Expires = expires;
        }

        /// <summary>
        /// Unlike Nancy, where Path and Domain can be set, this stub always writes path=/ and no
        /// domain.
        /// </summary>
        public string Name { get; }
        public string Value { get; }
        public bool HttpOnly { get; }
        public bool Secure { get; }
        public DateTime? Expires { get; }

        /// <summary>The value of the Set-Cookie header.</summary>
        public override string ToString()
            => Name + "=" + WebUtility.UrlEncode(Value ?? string.Empty) + "; path=/"
               + (Expires.HasValue ? "; expires=" + Expires.Value.ToUniversalTime().ToString("ddd, dd-MMM-yyyy HH:mm:ss 'GMT'", CultureInfo.InvariantCulture) : string.Empty)
               + (Secure ? "; Secure" : string.Empty) + (HttpOnly ? "; HttpOnly" : string.Empty);
    }
}
