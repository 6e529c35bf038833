// Stand-in for the Microsoft.AspNet.SignalR.Core package (not served here): only the members Chime calls.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Security.Principal;
using System.Web;
using Microsoft.Owin;

namespace Microsoft.AspNet.SignalR.Hubs
{
    /// <summary>The request as a hub sees it, taken from the OWIN context when it arrives.</summary>
    internal class ServerRequest : IRequest
    {
        public ServerRequest(IOwinContext context)
        {
            Url = context.Request.Uri;
            QueryString = new Collection(HttpUtility.ParseQueryString(context.Request.QueryString));
            var headers = new NameValueCollection();
            foreach (var header in context.Request.Headers)
            {
                headers.Add(header.Key, string.Join(",", header.Value));
            }
            Headers = new Collection(headers);
            User = context.Request.User;
        }

        public Uri Url { get; }

        public INameValueCollection QueryString { get; }

        public INameValueCollection Headers { get; }

        public IPrincipal User { get; }

        private class Collection : INameValueCollection
        {
            private readonly NameValueCollection _values;

            public Collection(NameValueCollection values)
            {
                _values = values;
            }

            public string this[string key] => _values[key];

            public IEnumerator<KeyValuePair<string, string>> GetEnumerator() =>
                _values.AllKeys.Where(k => k != null).Select(k => new KeyValuePair<string, string>(k, _values[k])).GetEnumerator();

            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
        }
    }
}
