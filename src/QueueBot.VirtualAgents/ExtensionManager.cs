using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Chime.Enums;
using DataLayer;
using DataLayer.DTOs;
using log4net;
using QueueBot.Interfaces;

namespace QueueBot.VirtualAgents
{
    /// <summary>
    /// The virtual agent plugins (Plugins folder) of a queue: loads them, matches the queue's configured VA for each
    /// conversation stage, and hands sessions and messages to them. Instance serves the web server (no queue).
    /// </summary>
    public class ExtensionManager : IExtensionManager
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private static readonly Lazy<ExtensionManager> Lazy = new Lazy<ExtensionManager>(() => new ExtensionManager(null));
        public static ExtensionManager Instance => Lazy.Value;

        private readonly PluginManagerBase _pluginManager;
        private Dictionary<VirtualAgentType, int> _queueVirtualAgents = new Dictionary<VirtualAgentType, int>();

        public ExtensionManager(IIMQueue queue)
        {
            Queue = queue;
            _pluginManager = new PluginManager(this);
        }

        public IIMQueue Queue { get; }

        public bool LoadVirtualAgents()
        {
            return Load(false);
        }

        public bool LoadVirtualAgentsAndUpdateDb()
        {
            return Load(true);
        }

        private bool Load(bool updateDb)
        {
            try
            {
                _pluginManager.Unload().Wait();
                return _pluginManager.Load(updateDb);
            }
            catch (Exception ex)
            {
                Log.Error("Unable to load the virtual agents", ex);
                _pluginManager.Unload().Wait();
                return false;
            }
        }

        public void MatchPluginManagerToVAs(int qID)
        {
            var loaded = _pluginManager.GetLoadedVirtualAgents();
            _queueVirtualAgents = VirtualAgentData.Instance.GetEnabledVirtualAgentsForQueue(qID).Map
                .Where(kv => kv.Value.HasValue && loaded.ContainsKey(kv.Value.Value))
                .ToDictionary(kv => kv.Key, kv => kv.Value.Value);
            Log.Info($"Queue {qID} virtual agents: {string.Join(", ", _queueVirtualAgents.Select(kv => $"{kv.Key}={kv.Value}"))}");
        }

        public async Task TurnOffVirtualAgents()
        {
            _queueVirtualAgents = new Dictionary<VirtualAgentType, int>();
            await _pluginManager.Unload();
        }

        public bool HasVirtualAgentType(VirtualAgentType vaType)
        {
            return _queueVirtualAgents.ContainsKey(vaType);
        }

        public List<VirtualAgentProps> GetVirtualAgents()
        {
            return _pluginManager.GetLoadedVirtualAgents().Values.ToList();
        }

        public bool DidVaLoadSuccessfully(int vaID)
        {
            return _pluginManager.GetLoadedVirtualAgents().ContainsKey(vaID);
        }

        /// <summary>
        /// Offers the session to the queue's virtual agent of the type; one that declines it, or fails to connect,
        /// lets the session go on (ChangeState, kept alive).
        /// </summary>
        public async Task BrokerIncomingSeekerToPluginManager(ISession s, VirtualAgentType vaTypeNeeded, PreviousSessionState? prevState)
        {
            if (!_queueVirtualAgents.TryGetValue(vaTypeNeeded, out var vaId) || !await _pluginManager.BrokerSeekerOfferToVA(vaId, s, prevState))
            {
                ChangeState(s, vaTypeNeeded, true);
            }
            else if (!await _pluginManager.SeekerConnected(vaId, s.SessionID))
            {
                _pluginManager.RemoveFromOpenSessions(s.SessionID, true);
            }
        }

        public async Task BrokerMessageToPluginManager(int sessionId, string email, string message, VirtualAgentType vaTypeNeeded)
        {
            if (_queueVirtualAgents.TryGetValue(vaTypeNeeded, out var vaId))
            {
                await _pluginManager.BrokerMessageToVA(vaId, sessionId, email, message);
            }
        }

        public async Task<bool> SeekerDisconnected(int sessionId, VirtualAgentType vaTypeNeeded)
        {
            return _queueVirtualAgents.TryGetValue(vaTypeNeeded, out var vaId) && await _pluginManager.BrokerSeekerDisconnected(vaId, sessionId);
        }

        /// <summary>
        /// A virtual agent let go of a session: unless it is kept alive, the seeker's chat ends with it. A session
        /// with the pre-conversation virtual agent goes on to wait for an agent, or is completed.
        /// </summary>
        public void ChangeState(ISession session, VirtualAgentType currentVaType, bool keepAlive)
        {
            session.StateChangedByVA[currentVaType] = !keepAlive;
            Log.Debug($"Session {session.SessionID}: virtual agent ({currentVaType}) disconnected, keep alive: {keepAlive}");
            if (session.State == SessionState.VirtualAgentWaiting)
            {
                session.ChangeState(keepAlive ? SessionState.Waiting : SessionState.Completed);
            }
            else if (!keepAlive)
            {
                session.Disconnect(false).ContinueWith(t => Log.Error($"Session {session.SessionID}: unable to disconnect", t.Exception), TaskContinuationOptions.OnlyOnFaulted);
            }
        }
    }
}
