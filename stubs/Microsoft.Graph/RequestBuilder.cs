// Stand-in for the Microsoft.Graph package (not served here): only the members Chime calls.
namespace Microsoft.Graph
{
    /// <summary>A Graph path under construction.</summary>
    public class RequestBuilder
    {
        public RequestBuilder(string requestUrl, GraphServiceClient client)
        {
            RequestUrl = requestUrl;
            Client = client;
        }

        public string RequestUrl { get; }

        public GraphServiceClient Client { get; }

        protected string AppendSegmentToRequestUrl(string segment)
        {
            return RequestUrl + "/" + segment;
        }
    }
}
