// Stand-in for the Microsoft.Graph package (not served here): only the members Chime calls.
namespace Microsoft.Graph
{
    /// <summary>/appCatalogs.</summary>
    public class AppCatalogsRequestBuilder : RequestBuilder
    {
        public AppCatalogsRequestBuilder(string requestUrl, GraphServiceClient client)
            : base(requestUrl, client)
        {
        }

        public CollectionRequestBuilder<TeamsApp, EntityRequestBuilder<TeamsApp>> TeamsApps =>
            new CollectionRequestBuilder<TeamsApp, EntityRequestBuilder<TeamsApp>>(AppendSegmentToRequestUrl("teamsApps"), Client);
    }
}
