// Stand-in for the Microsoft.Graph package (not served here): only the members Chime calls.
namespace Microsoft.Graph
{
    /// <summary>The path of binary content (e.g. /photo/$value).</summary>
    public class StreamRequestBuilder : RequestBuilder
    {
        public StreamRequestBuilder(string requestUrl, GraphServiceClient client)
            : base(requestUrl, client)
        {
        }

        public StreamRequest Request()
        {
            return new StreamRequest(RequestUrl, Client);
        }
    }
}
