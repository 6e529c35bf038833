// Stand-in for the Microsoft.Graph package (not served here): only the members Chime calls.
using System.Collections.Generic;

namespace Microsoft.Graph
{
    /// <summary>/communications.</summary>
    public class CommunicationsRequestBuilder : RequestBuilder
    {
        public CommunicationsRequestBuilder(string requestUrl, GraphServiceClient client)
            : base(requestUrl, client)
        {
        }

        public PresencesByUserIdRequestBuilder GetPresencesByUserId(IEnumerable<string> ids)
        {
            return new PresencesByUserIdRequestBuilder(AppendSegmentToRequestUrl("getPresencesByUserId"), Client, ids);
        }
    }
}
