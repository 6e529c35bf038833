// Stand-in for the Katana (Microsoft.Owin) packages (not served here): only the members Chime calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Principal;
using System.Threading;

namespace Microsoft.Owin
{
    public class OwinRequest
    {
        /// <summary>
        /// Katana throws ArgumentNullException on a null environment; this stub keeps the null, and
        /// later key lookups throw NullReferenceException instead.
        /// </summary>
        public OwinRequest(IDictionary<string, object> environment)
        {
            Environment = environment;
        }

        public IDictionary<string, object> Environment { get; }

        public string Method => Get<string>("owin.RequestMethod");

        public string Scheme => Get<string>("owin.RequestScheme");

        public bool IsSecure => string.Equals(Scheme, "https", StringComparison.OrdinalIgnoreCase);

        public PathString PathBase
        {
            get => new PathString(Get<string>("owin.RequestPathBase"));
            set => Environment["owin.RequestPathBase"] = value.ToString();
        }

        public PathString Path
        {
            get => new PathString(Get<string>("owin.RequestPath"));
            set => Environment["owin.RequestPath"] = value.ToString();
        }

        /// <summary>
        /// Katana gives its QueryString struct here; this stub gives a plain string, which is empty
        /// when the key is missing.
        /// </summary>
        public string QueryString => Get<string>("owin.RequestQueryString") ?? string.Empty;

        public HeaderDictionary Headers => new HeaderDictionary(Get<IDictionary<string, string[]>>("owin.RequestHeaders"));

        public Uri Uri => new Uri(Scheme + "://" + (Headers["Host"] ?? LocalIpAddress + ":" + LocalPort) + PathBase.ToUriComponent() + Path.ToUriComponent()
            + (QueryString.Length > 0 ? "?" + QueryString : string.Empty));

        public string LocalIpAddress => Get<string>("server.LocalIpAddress");

        public int? LocalPort => int.TryParse(Get<string>("server.LocalPort"), out var port) ? port : (int?)null;

        public string RemoteIpAddress => Get<string>("server.RemoteIpAddress");

        public int? RemotePort => int.TryParse(Get<string>("server.RemotePort"), out var port) ? port : (int?)null;

        public Stream Body => Get<Stream>("owin.RequestBody");

        public IPrincipal User => Get<IPrincipal>("server.User");

        public CancellationToken CallCancelled => Environment.TryGetValue("owin.CallCancelled", out var token) ? (CancellationToken)token : CancellationToken.None;

        internal IDictionary<string, string> Cookies => OwinHelpers.ParseCookies(Headers["Cookie"]);

        private T Get<T>(string key) => Environment.TryGetValue(key, out var value) && value is T t ? t : default(T);
    }
}
