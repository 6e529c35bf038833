// Stand-in for the Microsoft.Graph package (not served here): only the members Chime calls.
namespace Microsoft.Graph
{
    /// <summary>/teams/{id}/installedApps/{id}.</summary>
    public class TeamsAppInstallationRequestBuilder : EntityRequestBuilder<TeamsAppInstallation>
    {
        public TeamsAppInstallationRequestBuilder(string requestUrl, GraphServiceClient client)
            : base(requestUrl, client)
        {
        }

        public ActionRequestBuilder Upgrade()
        {
            return new ActionRequestBuilder(AppendSegmentToRequestUrl("upgrade"), Client);
        }
    }
}
