// Stand-in for the Microsoft.Graph package (not served here): only the members Chime calls.
using System;
using System.Linq.Expressions;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Microsoft.Graph
{
    /// <summary>GET (with $filter, $top, $expand) or POST on a collection; the response is read as a page of TPage.</summary>
    public class CollectionRequest<T, TPage> : BaseRequest where TPage : CollectionPage<T>, new()
    {
        public CollectionRequest(string requestUrl, GraphServiceClient client)
            : base(requestUrl, client)
        {
        }

        public CollectionRequest<T, TPage> Filter(string value)
        {
            return Option("$filter", value);
        }

        public CollectionRequest<T, TPage> Top(int value)
        {
            return Option("$top", value.ToString());
        }

        public CollectionRequest<T, TPage> Expand(string value)
        {
            return Option("$expand", value);
        }

        public CollectionRequest<T, TPage> Expand(Expression<Func<T, object>> expression)
        {
            // Only a single member access, possibly wrapped in a conversion, is read here. A `new
            // { ... }` that selects several members throws InvalidCastException, whereas the Graph
            // SDK expands each selected member.
            var body = expression.Body is UnaryExpression convert ? convert.Operand : expression.Body;
            var name = ((MemberExpression)body).Member.Name;
            return Expand(char.ToLowerInvariant(name[0]) + name.Substring(1));
        }

        public async Task<TPage> GetAsync()
        {
            return CollectionPage<T>.Read<TPage>(await SendAsync<JObject>(HttpMethod.Get, null), Client);
        }

        public Task<T> AddAsync(T item)
        {
            return SendAsync<T>(HttpMethod.Post, item);
        }

        private CollectionRequest<T, TPage> Option(string name, string value)
        {
            QueryOptions[name] = value;
            return this;
        }
    }
}
