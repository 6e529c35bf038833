// Stand-in for the Microsoft.Graph package (not served here): only the members Chime calls.
using System.Net.Http;
using System.Threading.Tasks;

namespace Microsoft.Graph
{
    /// <summary>GET of one entity.</summary>
    public class EntityRequest<T> : BaseRequest
    {
        public EntityRequest(string requestUrl, GraphServiceClient client)
            : base(requestUrl, client)
        {
        }

        public Task<T> GetAsync()
        {
            return SendAsync<T>(HttpMethod.Get, null);
        }
    }
}
