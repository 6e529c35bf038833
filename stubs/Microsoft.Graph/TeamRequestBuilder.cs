// Stand-in for the Microsoft.Graph package (not served here): only the members Chime calls.
namespace Microsoft.Graph
{
    /// <summary>/teams/{id}.</summary>
    public class TeamRequestBuilder : EntityRequestBuilder<Team>
    {
        public TeamRequestBuilder(string requestUrl, GraphServiceClient client)
            : base(requestUrl, client)
        {
        }

        public CollectionRequestBuilder<ConversationMember, EntityRequestBuilder<ConversationMember>> Members =>
            new CollectionRequestBuilder<ConversationMember, EntityRequestBuilder<ConversationMember>>(AppendSegmentToRequestUrl("members"), Client);

        public CollectionRequestBuilder<Channel, EntityRequestBuilder<Channel>> Channels =>
            new CollectionRequestBuilder<Channel, EntityRequestBuilder<Channel>>(AppendSegmentToRequestUrl("channels"), Client);

        public EntityRequestBuilder<Channel> PrimaryChannel => new EntityRequestBuilder<Channel>(AppendSegmentToRequestUrl("primaryChannel"), Client);

        public CollectionRequestBuilder<TeamsAppInstallation, TeamsAppInstallationRequestBuilder> InstalledApps =>
            new CollectionRequestBuilder<TeamsAppInstallation, TeamsAppInstallationRequestBuilder>(AppendSegmentToRequestUrl("installedApps"), Client);
    }
}
