// Stand-in for the Microsoft.AspNet.SignalR.Core package (not served here): only the members Chime calls.
using System.Collections.Generic;

namespace Microsoft.AspNet.SignalR.Hubs
{
    public interface IHubConnectionContext<T>
    {
        T All { get; }

        T Client(string connectionId);

        T Clients(IList<string> connectionIds);
    }
}
