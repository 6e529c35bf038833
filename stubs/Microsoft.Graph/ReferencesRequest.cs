// Stand-in for the Microsoft.Graph package (not served here): only the members Chime calls.
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace Microsoft.Graph
{
    /// <summary>POST of a reference (@odata.id) to a directory object.</summary>
    public class ReferencesRequest : BaseRequest
    {
        public ReferencesRequest(string requestUrl, GraphServiceClient client)
            : base(requestUrl, client)
        {
        }

        public async Task AddAsync(DirectoryObject directoryObject)
        {
            var reference = new Dictionary<string, string> { { "@odata.id", Client.BaseUrl + "/directoryObjects/" + directoryObject.Id } };
            (await SendAsync(HttpMethod.Post, reference)).Dispose();
        }
    }
}
