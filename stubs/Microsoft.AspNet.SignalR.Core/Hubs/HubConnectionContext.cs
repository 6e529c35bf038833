// Stand-in for the Microsoft.AspNet.SignalR.Core package (not served here): only the members Chime calls.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNet.SignalR.Infrastructure;
using Microsoft.AspNet.SignalR.Messaging;

namespace Microsoft.AspNet.SignalR.Hubs
{
    /// <summary>Selects the connections of a hub to call: all subscribed, some by id, or the caller.</summary>
    internal class HubConnectionContext<T> : IHubCallerConnectionContext<T>
    {
        private readonly HubConnectionManager _manager;
        private readonly string _hubName;
        private readonly string _connectionId;

        public HubConnectionContext(HubConnectionManager manager, string hubName, string connectionId)
        {
            _manager = manager;
            _hubName = hubName;
            _connectionId = connectionId;
        }

        public T All => Proxy(() => _manager.Subscribers(_hubName));

        public T Caller => Client(_connectionId);

        public T Client(string connectionId) => Clients(new[] { connectionId });

        public T Clients(IList<string> connectionIds) => Proxy(() => _manager.Find(connectionIds));

        private T Proxy(Func<IEnumerable<Connection>> targets) => TypedClientBuilder.Build<T>((method, args) => _manager.Send(_hubName, method, args, targets()));
    }
}
