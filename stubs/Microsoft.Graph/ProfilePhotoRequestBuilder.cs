// Stand-in for the Microsoft.Graph package (not served here): only the members Chime calls.
namespace Microsoft.Graph
{
    /// <summary>/users/{id}/photo.</summary>
    public class ProfilePhotoRequestBuilder : RequestBuilder
    {
        public ProfilePhotoRequestBuilder(string requestUrl, GraphServiceClient client)
            : base(requestUrl, client)
        {
        }

        public StreamRequestBuilder Content => new StreamRequestBuilder(AppendSegmentToRequestUrl("$value"), Client);
    }
}
