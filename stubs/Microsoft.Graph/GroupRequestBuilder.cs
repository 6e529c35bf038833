// Stand-in for the Microsoft.Graph package (not served here): only the members Chime calls.
namespace Microsoft.Graph
{
    /// <summary>/groups/{id}.</summary>
    public class GroupRequestBuilder : EntityRequestBuilder<Group>
    {
        public GroupRequestBuilder(string requestUrl, GraphServiceClient client)
            : base(requestUrl, client)
        {
        }

        public GroupMembersCollectionRequestBuilder Members => new GroupMembersCollectionRequestBuilder(AppendSegmentToRequestUrl("members"), Client);
    }
}
