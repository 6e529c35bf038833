// Stand-in for the Microsoft.Graph package (not served here): only the members Chime calls.
using System.Net.Http;

namespace Microsoft.Graph
{
    /// <summary>Client of the Microsoft Graph REST API at <see cref="BaseUrl"/>; each request is authenticated by the provider.</summary>
    public class GraphServiceClient
    {
        /// <summary>
        /// Clients built without an HttpClient share this plain one, which has none of the
        /// library's retry or redirect middleware.
        /// </summary>
        private static readonly HttpClient SharedHttpClient = new HttpClient();

        public GraphServiceClient(IAuthenticationProvider authenticationProvider, HttpClient httpClient = null)
        {
            AuthenticationProvider = authenticationProvider;
            HttpClient = httpClient ?? SharedHttpClient;
        }

        public string BaseUrl { get; set; } = "https://graph.microsoft.com/v1.0";

        public IAuthenticationProvider AuthenticationProvider { get; }

        public HttpClient HttpClient { get; }

        public UserRequestBuilder Me => new UserRequestBuilder(BaseUrl + "/me", this);

        public CollectionRequestBuilder<User, UserRequestBuilder> Users => new CollectionRequestBuilder<User, UserRequestBuilder>(BaseUrl + "/users", this);

        public GraphServiceGroupsCollectionRequestBuilder Groups => new GraphServiceGroupsCollectionRequestBuilder(BaseUrl + "/groups", this);

        public CollectionRequestBuilder<Team, TeamRequestBuilder> Teams => new CollectionRequestBuilder<Team, TeamRequestBuilder>(BaseUrl + "/teams", this);

        public AppCatalogsRequestBuilder AppCatalogs => new AppCatalogsRequestBuilder(BaseUrl + "/appCatalogs", this);

        public CommunicationsRequestBuilder Communications => new CommunicationsRequestBuilder(BaseUrl + "/communications", this);
    }
}
