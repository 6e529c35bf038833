// Stand-in for the Microsoft.AspNet.SignalR.Core package (not served here): only the members Chime calls.
using Microsoft.AspNet.SignalR.Infrastructure;

namespace Microsoft.AspNet.SignalR.Hubs
{
    internal class HubContext : HubContext<object>, IHubContext
    {
        public HubContext(HubConnectionManager manager, string hubName)
            : base(manager, hubName)
        {
        }
    }
}
