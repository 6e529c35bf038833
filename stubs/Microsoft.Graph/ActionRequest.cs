// Stand-in for the Microsoft.Graph package (not served here): only the members Chime calls.
using System.Net.Http;
using System.Threading.Tasks;

namespace Microsoft.Graph
{
    /// <summary>POST of an action without parameters or result.</summary>
    public class ActionRequest : BaseRequest
    {
        public ActionRequest(string requestUrl, GraphServiceClient client)
            : base(requestUrl, client)
        {
        }

        public async Task PostAsync()
        {
            (await SendAsync(HttpMethod.Post, null)).Dispose();
        }
    }
}
