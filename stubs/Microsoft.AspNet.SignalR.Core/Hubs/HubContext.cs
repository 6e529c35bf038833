// Stand-in for the Microsoft.AspNet.SignalR.Core package (not served here): only the members Chime calls.
using Microsoft.AspNet.SignalR.Infrastructure;

namespace Microsoft.AspNet.SignalR.Hubs
{
    internal class HubContext<T> : IHubContext<T>
    {
        public HubContext(HubConnectionManager manager, string hubName)
        {
            Clients = new HubConnectionContext<T>(manager, hubName, null);
        }

        public IHubConnectionContext<T> Clients { get; }
    }
}
