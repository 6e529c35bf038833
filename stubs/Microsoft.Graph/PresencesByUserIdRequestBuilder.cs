// Stand-in for the Microsoft.Graph package (not served here): only the members Chime calls.
using System.Collections.Generic;

namespace Microsoft.Graph
{
    /// <summary>/communications/getPresencesByUserId with the user ids to ask for.</summary>
    public class PresencesByUserIdRequestBuilder : RequestBuilder
    {
        private readonly IEnumerable<string> _ids;

        public PresencesByUserIdRequestBuilder(string requestUrl, GraphServiceClient client, IEnumerable<string> ids)
            : base(requestUrl, client)
        {
            _ids = ids;
        }

        public PresencesByUserIdRequest Request()
        {
            return new PresencesByUserIdRequest(RequestUrl, Client, _ids);
        }
    }
}
