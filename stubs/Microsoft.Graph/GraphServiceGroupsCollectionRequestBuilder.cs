// Stand-in for the Microsoft.Graph package (not served here): only the members Chime calls.
namespace Microsoft.Graph
{
    /// <summary>/groups, read as pages of <see cref="IGraphServiceGroupsCollectionPage"/>.</summary>
    public class GraphServiceGroupsCollectionRequestBuilder : CollectionRequestBuilder<Group, GroupRequestBuilder>
    {
        public GraphServiceGroupsCollectionRequestBuilder(string requestUrl, GraphServiceClient client)
            : base(requestUrl, client)
        {
        }

        public new CollectionRequest<Group, GraphServiceGroupsCollectionPage> Request()
        {
            return new CollectionRequest<Group, GraphServiceGroupsCollectionPage>(RequestUrl, Client);
        }
    }
}
