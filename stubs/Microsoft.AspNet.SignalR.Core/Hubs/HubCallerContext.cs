// Stand-in for the Microsoft.AspNet.SignalR.Core package (not served here): only the members Chime calls.
using System.Security.Principal;

namespace Microsoft.AspNet.SignalR.Hubs
{
    public class HubCallerContext
    {
        public HubCallerContext(IRequest request, string connectionId)
        {
            Request = request;
            ConnectionId = connectionId;
        }

        public string ConnectionId { get; }

        public IRequest Request { get; }

        public INameValueCollection QueryString => Request.QueryString;

        public INameValueCollection Headers => Request.Headers;

        public IPrincipal User => Request.User;
    }
}
