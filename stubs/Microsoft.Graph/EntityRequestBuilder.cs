// Stand-in for the Microsoft.Graph package (not served here): only the members Chime calls.
namespace Microsoft.Graph
{
    /// <summary>The path of one entity.</summary>
    public class EntityRequestBuilder<T> : RequestBuilder
    {
        public EntityRequestBuilder(string requestUrl, GraphServiceClient client)
            : base(requestUrl, client)
        {
        }

        public EntityRequest<T> Request()
        {
            return new EntityRequest<T>(RequestUrl, Client);
        }
    }
}
