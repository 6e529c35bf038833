// Stand-in for the Katana (Microsoft.Owin) packages (not served here): only the members Chime calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace Microsoft.Owin
{
    public class OwinResponse
    {
        public OwinResponse(IDictionary<string, object> environment)
        {
            Environment = environment;
        }

        public IDictionary<string, object> Environment { get; }

        public int StatusCode
        {
            get => Environment.TryGetValue("owin.ResponseStatusCode", out var code) && code is int c ? c : 200;
            set => Environment["owin.ResponseStatusCode"] = value;
        }

        public string ReasonPhrase
        {
            get => Environment.TryGetValue("owin.ResponseReasonPhrase", out var reason) ? reason as string : null;
            set => Environment["owin.ResponseReasonPhrase"] = value;
        }

        public HeaderDictionary Headers => new HeaderDictionary((IDictionary<string, string[]>)Environment["owin.ResponseHeaders"]);

        public string ContentType
        {
            get => Headers["Content-Type"];
            set => Headers["Content-Type"] = value;
        }

        public Stream Body => (Stream)Environment["owin.ResponseBody"];

        public void Redirect(string location)
        {
            StatusCode = 302;
            Headers["Location"] = location;
        }

        public void OnSendingHeaders(Action<object> callback, object state)
        {
            if (Environment.TryGetValue("server.OnSendingHeaders", out var register) && register is Action<Action<object>, object> r)
            {
                r(callback, state);
            }
        }

        public Task WriteAsync(string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            return Body.WriteAsync(bytes, 0, bytes.Length);
        }

        internal void AppendCookie(string name, string value, DateTime? expires, bool secure, bool httpOnly)
        {
            // The name and value are written as given; Katana's ResponseCookieCollection escapes
            // both with Uri.EscapeDataString.
            Headers.Append("Set-Cookie", name + "=" + value + "; path=/"
                + (expires.HasValue ? "; expires=" + expires.Value.ToUniversalTime().ToString("ddd, dd-MMM-yyyy HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture) + " GMT" : string.Empty)
                + (secure ? "; secure" : string.Empty) + (httpOnly ? "; HttpOnly" : string.Empty));
        }
    }
}
