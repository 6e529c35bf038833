// Stand-in for the Microsoft.AspNet.SignalR.Core package (not served here): only the members Chime calls.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNet.SignalR.Configuration;
using Microsoft.AspNet.SignalR.Hubs;
using Microsoft.AspNet.SignalR.Messaging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.AspNet.SignalR.Infrastructure
{
    /// <summary>The hubs of the loaded assemblies, the open connections and the messages sent to them.</summary>
    internal class HubConnectionManager : IConnectionManager
    {
        /// <summary>
        /// This stub fixes the disconnect timeout at 30 seconds, which is SignalR's default; in the
        /// real library the timeout is a configurable setting.
        /// </summary>
        public static readonly TimeSpan DisconnectTimeout = TimeSpan.FromSeconds(30);
        public static readonly JsonSerializer Serializer = JsonSerializer.CreateDefault();
        private static readonly TimeSpan UnusedTimeout = TimeSpan.FromMinutes(5);
        private readonly ConcurrentDictionary<string, Connection> _byToken = new ConcurrentDictionary<string, Connection>();
        private readonly ConcurrentDictionary<string, Connection> _byId = new ConcurrentDictionary<string, Connection>();
        private readonly ConcurrentDictionary<Type, MethodInfo[]> _methods = new ConcurrentDictionary<Type, MethodInfo[]>();
        private Dictionary<string, Type> _hubs;
        private int _scannedAssemblies;
        private Timer _sweeper;
        private long _cursor;

        public DefaultConfigurationManager Configuration { get; } = new DefaultConfigurationManager();

        public long Cursor => Interlocked.Read(ref _cursor);

        public IHubContext GetHubContext<T>()
            where T : Hub => new HubContext(this, NameOf(typeof(T)));

        public IHubContext<TClient> GetHubContext<T, TClient>()
            where T : Hub
            where TClient : class => new HubContext<TClient>(this, NameOf(typeof(T)));

        public static string NameOf(Type hubType) => hubType.GetCustomAttribute<HubNameAttribute>()?.HubName ?? hubType.Name;

        public IEnumerable<KeyValuePair<string, Type>> Hubs => _hubs ?? (_hubs = ScanHubs());

        /// <summary>The hub's name as declared and its type, by a name in any case.</summary>
        public KeyValuePair<string, Type> FindHub(string name)
        {
            var hub = Hubs.FirstOrDefault(h => h.Key.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (hub.Value == null && name != null && AppDomain.CurrentDomain.GetAssemblies().Length != _scannedAssemblies)
            {
                _hubs = ScanHubs();
                hub = Hubs.FirstOrDefault(h => h.Key.Equals(name, StringComparison.OrdinalIgnoreCase));
            }
            return hub;
        }

        /// <summary>The methods clients may call: public instance methods declared below Hub.</summary>
        public MethodInfo[] HubMethods(Type hubType) => _methods.GetOrAdd(hubType, t => t.GetMethods(BindingFlags.Public | BindingFlags.Instance)
            .Where(m => !m.IsSpecialName && IsBelowHub(m.GetBaseDefinition().DeclaringType)).ToArray());

        public Connection Negotiate(string userName)
        {
            // In this stub the token is 32 random bytes looked up in a table, whereas real SignalR
            // builds the connection token by protecting the connection id and user name and
            // unprotects it on each request.
            var token = new byte[32];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(token);
            }
            var connection = new Connection(Guid.NewGuid().ToString(), Convert.ToBase64String(token), userName);
            _byToken[connection.Token] = connection;
            _byId[connection.Id] = connection;
            if (_sweeper == null)
            {
                _sweeper = new Timer(Sweep, null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5));
            }
            return connection;
        }

        public Connection ByToken(string token) => token != null && _byToken.TryGetValue(token, out var connection) ? connection : null;

        public IEnumerable<Connection> Subscribers(string hubName) =>
            _byId.Values.Where(c => c.Connected && c.Hubs.Contains(hubName, StringComparer.OrdinalIgnoreCase)).ToList();

        public IEnumerable<Connection> Find(IEnumerable<string> connectionIds) =>
            connectionIds.Select(id => id != null && _byId.TryGetValue(id, out var c) ? c : null).Where(c => c != null).ToList();

        /// <summary>Queues {H, M, A} for each connection (the arguments are serialized now).</summary>
        public Task Send(string hubName, string method, object[] args, IEnumerable<Connection> targets)
        {
            var message = new JObject { ["H"] = hubName, ["M"] = method, ["A"] = JArray.FromObject(args ?? new object[0], Serializer) };
            foreach (var connection in targets)
            {
                connection.Add(Interlocked.Increment(ref _cursor), message, Configuration.DefaultMessageBufferSize);
            }
            return Task.FromResult(0);
        }

        public Hub CreateHub(KeyValuePair<string, Type> hub, Connection connection, IRequest request)
        {
            var instance = (Hub)Activator.CreateInstance(hub.Value);
            instance.Manager = this;
            instance.HubName = hub.Key;
            instance.Context = new HubCallerContext(request, connection.Id);
            instance.Clients = new HubConnectionContext<object>(this, hub.Key, connection.Id);
            return instance;
        }

        /// <summary>Calls OnConnected, OnReconnected or OnDisconnected on each hub of the connection.</summary>
        public async Task RaiseAsync(Connection connection, IRequest request, Func<Hub, Task> call)
        {
            foreach (var name in connection.Hubs)
            {
                try
                {
                    using (var hub = CreateHub(FindHub(name), connection, request))
                    {
                        await call(hub);
                    }
                }
                catch (Exception ex)
                {
                    Trace.TraceError("SignalR: hub " + name + " event for connection " + connection.Id + " failed: " + ex);
                }
            }
        }

        public async Task Disconnect(Connection connection, bool stopCalled)
        {
            if (!_byToken.TryRemove(connection.Token, out _))
            {
                return;
            }
            _byId.TryRemove(connection.Id, out _);
            connection.Close();
            if (connection.Connected)
            {
                await RaiseAsync(connection, connection.LastRequest, hub => hub.OnDisconnected(stopCalled));
            }
        }

        private void Sweep(object state)
        {
            var now = DateTime.UtcNow;
            foreach (var connection in _byToken.Values)
            {
                if (connection.ActiveRequests == 0 && now - connection.LastSeen > (connection.Connected ? DisconnectTimeout : UnusedTimeout))
                {
                    Disconnect(connection, false).Wait();
                }
            }
        }

        private static bool IsBelowHub(Type type) => typeof(Hub).IsAssignableFrom(type) && type != typeof(Hub)
            && !(type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Hub<>));

        private Dictionary<string, Type> ScanHubs()
        {
            var hubs = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase);
            var assemblies = AppDomain.CurrentDomain.GetAssemblies();
            _scannedAssemblies = assemblies.Length;
            foreach (var assembly in assemblies.Where(a => !a.IsDynamic))
            {
                Type[] types;
                try
                {
                    types = assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException ex)
                {
                    types = ex.Types.Where(t => t != null).ToArray();
                }
                foreach (var type in types.Where(t => !t.IsAbstract && IsBelowHub(t)))
                {
                    // Here a second hub with the same name silently replaces the first one
                    // scanned, whereas SignalR's reflected hub scan throws
                    // InvalidOperationException on duplicate hub names.
                    hubs[NameOf(type)] = type;
                }
            }
            return hubs;
        }
    }
}
