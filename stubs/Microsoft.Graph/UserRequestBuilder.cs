// Stand-in for the Microsoft.Graph package (not served here): only the members Chime calls.
namespace Microsoft.Graph
{
    /// <summary>/users/{id} (or /me).</summary>
    public class UserRequestBuilder : EntityRequestBuilder<User>
    {
        public UserRequestBuilder(string requestUrl, GraphServiceClient client)
            : base(requestUrl, client)
        {
        }

        public ProfilePhotoRequestBuilder Photo => new ProfilePhotoRequestBuilder(AppendSegmentToRequestUrl("photo"), Client);

        public CollectionRequestBuilder<OnlineMeeting, EntityRequestBuilder<OnlineMeeting>> OnlineMeetings =>
            new CollectionRequestBuilder<OnlineMeeting, EntityRequestBuilder<OnlineMeeting>>(AppendSegmentToRequestUrl("onlineMeetings"), Client);
    }
}
