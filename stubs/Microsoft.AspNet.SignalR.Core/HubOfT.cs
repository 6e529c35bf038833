// Stand-in for the Microsoft.AspNet.SignalR.Core package (not served here): only the members Chime calls.
using Microsoft.AspNet.SignalR.Hubs;

namespace Microsoft.AspNet.SignalR
{
    /// <summary>A hub whose clients are called through the interface T.</summary>
    public abstract class Hub<T> : Hub
        where T : class
    {
        public new IHubCallerConnectionContext<T> Clients => new HubConnectionContext<T>(Manager, HubName, Context.ConnectionId);
    }
}
