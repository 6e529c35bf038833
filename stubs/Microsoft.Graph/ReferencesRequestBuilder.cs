// Stand-in for the Microsoft.Graph package (not served here): only the members Chime calls.
namespace Microsoft.Graph
{
    /// <summary>The $ref path of a collection of directory objects.</summary>
    public class ReferencesRequestBuilder : RequestBuilder
    {
        public ReferencesRequestBuilder(string requestUrl, GraphServiceClient client)
            : base(requestUrl, client)
        {
        }

        public ReferencesRequest Request()
        {
            return new ReferencesRequest(RequestUrl, Client);
        }
    }
}
