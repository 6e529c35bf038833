// Stand-in for the Microsoft.Graph package (not served here): only the members Chime calls.
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Microsoft.Graph
{
    /// <summary>POST {"ids": [...]}; the presences come back as a collection page.</summary>
    public class PresencesByUserIdRequest : BaseRequest
    {
        private readonly IEnumerable<string> _ids;

        public PresencesByUserIdRequest(string requestUrl, GraphServiceClient client, IEnumerable<string> ids)
            : base(requestUrl, client)
        {
            _ids = ids;
        }

        public async Task<CollectionPage<Presence>> PostAsync()
        {
            var json = await SendAsync<JObject>(HttpMethod.Post, new Dictionary<string, object> { { "ids", _ids } });
            return CollectionPage<Presence>.Read<CollectionPage<Presence>>(json, Client);
        }
    }
}
