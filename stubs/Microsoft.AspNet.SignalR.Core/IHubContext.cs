// Stand-in for the Microsoft.AspNet.SignalR.Core package (not served here): only the members Chime calls.
using Microsoft.AspNet.SignalR.Hubs;

namespace Microsoft.AspNet.SignalR
{
    public interface IHubContext
    {
        IHubConnectionContext<dynamic> Clients { get; }
    }
}
