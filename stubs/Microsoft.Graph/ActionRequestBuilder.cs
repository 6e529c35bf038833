// Stand-in for the Microsoft.Graph package (not served here): only the members Chime calls.
namespace Microsoft.Graph
{
    /// <summary>The path of an action without parameters (e.g. upgrade).</summary>
    public class ActionRequestBuilder : RequestBuilder
    {
        public ActionRequestBuilder(string requestUrl, GraphServiceClient client)
            : base(requestUrl, client)
        {
        }

        public ActionRequest Request()
        {
            return new ActionRequest(RequestUrl, Client);
        }
    }
}
