// Stand-in for the Microsoft.Graph package (not served here): only the members Chime calls.
namespace Microsoft.Graph
{
    /// <summary>/groups/{id}/members.</summary>
    public class GroupMembersCollectionRequestBuilder : CollectionRequestBuilder<DirectoryObject, EntityRequestBuilder<DirectoryObject>>
    {
        public GroupMembersCollectionRequestBuilder(string requestUrl, GraphServiceClient client)
            : base(requestUrl, client)
        {
        }

        public ReferencesRequestBuilder References => new ReferencesRequestBuilder(AppendSegmentToRequestUrl("$ref"), Client);
    }
}
