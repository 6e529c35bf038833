/*
 * Delivers alerts to users over SignalR and defines the thread-guarded map from a key to open
 * connection IDs that the hubs use. Connect, disconnect and reconnect callbacks keep the map keyed
 * by the identity name, cast to a SIP URI, with no expert lookup. The static SendAlert looks up
 * the recipient's connections and pushes the alert to all of them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using log4net;
using Chime.Enums;
using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Hubs;
using DataLayer.DTOs.Alert;

namespace ChimeSH.Hubs
{
    [HubName("AlertHub")]
    public class AlertHub : Hub
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private static IHubContext HubContext
        {
            get { return GlobalHost.ConnectionManager.GetHubContext<AlertHub>(); }
        }

        private static readonly ConnectionMapping<SipUri> UserConnections = new ConnectionMapping<SipUri>();

        public override System.Threading.Tasks.Task OnConnected()
        {
            var uri = Context.User?.Identity?.Name;

            if (uri != null)
            {
                // The identity name itself is used as the SIP URI key. SendAlert must convert
                // alert.Recipient to an equal key for the user to receive alerts.
                UserConnections.Add((SipUri)uri, Context.ConnectionId);
                Log.Info($"Connected {uri}: {Context.ConnectionId} transport=\"{Context.GetTransport()}\"");
            }

            return base.OnConnected();
        }

        public override System.Threading.Tasks.Task OnDisconnected(bool stopCalled)
        {
            var uri = Context.User?.Identity?.Name;

            if (uri != null)
            {
                UserConnections.Remove((SipUri)uri, Context.ConnectionId);

                if (stopCalled)
                {
                    Log.Info($"Disconnected {uri}: {Context.ConnectionId} transport=\"{Context.GetTransport()}\" client disconnected");
                }
                else
                {
                    Log.Warn($"Disconnected {uri}: {Context.ConnectionId} transport=\"{Context.GetTransport()}\" connection timed out");
                }
            }

            return base.OnDisconnected(stopCalled);
        }

        public override System.Threading.Tasks.Task OnReconnected()
        {
            var uri = Context.User?.Identity?.Name;

            if (uri != null)
            {
                if(!UserConnections.GetConnections((SipUri)uri).Contains(Context.ConnectionId))
                    UserConnections.Add((SipUri)uri, Context.ConnectionId);

                Log.Info($"Reconnected {uri}: {Context.ConnectionId} transport=\"{Context.GetTransport()}\"");
            }
            return base.OnReconnected();
        }

        public static void SendAlert(HubAlertModel alert)
        {
            Log.Debug(alert.ViewUrl);
            // If the recipient has no open connections, the alert is dropped without being logged.
            var connectionIds = UserConnections.GetConnections((SipUri)alert.Recipient).ToList();
            if (connectionIds.Any())
            {
                HubContext.Clients.Clients(connectionIds).ShowAlert(alert);
            }
        }
    }

    /// <summary>
    /// This map is keyed by user, and each value is a set of connection IDs, so adding the same
    /// connection twice has no effect. Add, GetConnections and Remove lock the dictionary and then
    /// the set, always in that order.
    /// </summary>
    public class ConnectionMapping<TKey>
    {
        private readonly Dictionary<TKey, HashSet<string>> _connections =
            new Dictionary<TKey, HashSet<string>>();

        /// <summary>
        /// This counts keys, not connections. For example, Add(a,"c1") and Add(a,"c2") give 1, and
        /// removing both brings it back to 0.
        /// </summary>
        public int Count
        {
            get
            {
                return _connections.Count;
            }
        }

        public void Add(TKey key, string connectionId)
        {
            lock (_connections)
            {
                HashSet<string> connections;
                if (!_connections.TryGetValue(key, out connections))
                {
                    connections = new HashSet<string>();
                    _connections.Add(key, connections);
                }

                lock (connections)
                {
                    connections.Add(connectionId);
                }
            }
        }

        public IEnumerable<string> GetConnections(TKey key)
        {
            lock (_connections)
            {
                HashSet<string> connections;
                if (_connections.TryGetValue(key, out connections))
                {
                    lock (connections)
                    {
                        // A copy is returned so that callers can enumerate it after the locks are
                        // released, while other connects and disconnects change the set.
                        return connections.ToList();
                    }
                }
            }

            // An unknown key returns an empty sequence, never null.
            return Enumerable.Empty<string>();
        }

        public void Remove(TKey key, string connectionId)
        {
            lock (_connections)
            {
                HashSet<string> connections;
                if (!_connections.TryGetValue(key, out connections))
                {
                    return;
                }

                lock (connections)
                {
                    connections.Remove(connectionId);

                    // An emptied set is removed along with its key, so Count only counts keys that
                    // still have at least one connection.
                    if (connections.Count == 0)
                    {
                        _connections.Remove(key);
                    }
                }
            }
        }
    }
}
