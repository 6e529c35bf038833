// Stand-in for the Microsoft.Graph package (not served here): only the members Chime calls.
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

namespace Microsoft.Graph
{
    /// <summary>GET of binary content.</summary>
    public class StreamRequest : BaseRequest
    {
        public StreamRequest(string requestUrl, GraphServiceClient client)
            : base(requestUrl, client)
        {
        }

        public async Task<Stream> GetAsync()
        {
            using (var response = await SendAsync(HttpMethod.Get, null))
            {
                return new MemoryStream(await response.Content.ReadAsByteArrayAsync());
            }
        }
    }
}
