/*
 * Brokers chat sessions between seekers and loaded virtual agents for one queue. Load builds the
 * agents through VALoader and records each one under its database id in a VirtualAgentRegistry,
 * and every later call looks the agent up there by that id. A session enters the shared
 * OpenSessions map only when an agent accepts an offer, and the connect, message and disconnect
 * calls all look it up there. Each call into an agent first checks that the agent reports Online
 * and runs under a per-agent timeout read from the database. A timeout starts a keep-alive
 * disconnect of the session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using log4net;
using QueueBot.Interfaces;

namespace QueueBot.VirtualAgents
{
    /// <summary>
    /// OpenSessions comes from PluginManagerBase and is used by the static AddToOpenSessions, so it
    /// is a static member shared by every PluginManager instance; Unload on one instance therefore
    /// clears the sessions of all of them.
    /// </summary>
    public class PluginManager : PluginManagerBase
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Supplies the queue name used in every log line and receives the ChangeState call that
        /// hands a session back once its agent lets go of it.
        /// </summary>
        private IExtensionManager ExtensionManager { get; }

        /// <summary>
        /// Maps database ids to agent instances and their props; it is filled only by Load and
        /// emptied by Unload.
        /// </summary>
        private readonly VirtualAgentRegistry _registry;

        /// <summary>
        /// Read on each access rather than cached, so log lines show whatever queue the extension
        /// manager reports at that moment.
        /// </summary>
        private string QueueName
        {
            get => ExtensionManager.Queue.QueueName;
        }

        public override IEmailServices Email { get; }

        public override IActiveDirectoryServices ActiveDirectory { get; }

        /// <summary>
        /// Builds the email and Active Directory services once per manager; no agents exist until
        /// Load is called.
        /// </summary>
        public PluginManager(IExtensionManager extensionManager)
        {
            ExtensionManager = extensionManager;
            Email = new EmailServices(ExtensionManager);
            ActiveDirectory = new AdService();
            _registry = new VirtualAgentRegistry();
        }

        /// <summary>
        /// Takes agents from the Plugins folder, or from mockVirtualAgents when isTest is true, and
        /// registers every one that got a database id. Registration happens before the error check,
        /// so when some .cs plugins fail the good agents are still registered and the exception is
        /// thrown afterwards. Problems with .dll plugins are only logged by the loader and never
        /// reach this exception. Returns true whenever it does not throw.
        /// </summary>
        public override bool Load(bool updateDB = false, bool isTest = false, Dictionary<IVirtualAgent, string> mockVirtualAgents = null)
        {
            var loader = new VALoader(this);
            // LoadVirtualAgentSourceCode is static; the loader instance is needed only for
            // LoadVirtualAgents, which hands this manager to each agent.
            LoadResult result = VALoader.LoadVirtualAgentSourceCode(isTest, mockVirtualAgents);

            var loadResults = loader.LoadVirtualAgents(result.VirtualAgents, updateDB);

            foreach (var res in loadResults)
            {
                // Keyed by the database id that LoadVirtualAgents set; the loader returns only
                // results whose id is 0 or more.
                _registry.AddVA(res.ID, res.VirtualAgent, res.VirtualAgentProps);
            }

            if (result.HasErrors)
            {
                // Example: errors A and B give the header line, then A on its own line and B on
                // its own line, each followed by a newline.
                throw new Exception(result.Errors.Aggregate("Not all virtual agents could be loaded\n",
                            (current, error) => current + error + "\n"));
            }
            return true;
        }

        /// <summary>
        /// Waits for the registry to unload before clearing sessions; open sessions are dropped
        /// without any ChangeState call for them.
        /// </summary>
        public override async Task Unload()
        {
            Log.Debug("Unloading virtual agents");
            await _registry.Unload();
            OpenSessions.Clear();
        }

        /// <summary>
        /// Keyed by the same ids that the Broker methods take as vaId.
        /// </summary>
        public override Dictionary<int, VirtualAgentProps> GetLoadedVirtualAgents()
        {
            return _registry.LoadedVirtualAgents;
        }

        /// <summary>
        /// Offers the seeker to a Virtual Agent
        /// </summary>
        /// <param name="vaId"></param>
        /// <param name="sess"></param>
        /// <returns>bool - whether the virtual agent accepted the seeker</returns>
        public override async Task<bool> BrokerSeekerOfferToVA(int vaId, ISession sess, PreviousSessionState? prevState)
        {
            Log.Debug($"Going to offer seeker (session ID - {sess.SessionID}) to virtual agent (ID - {vaId})");

            try
            {
                // TryGetVA receives a log prefix so the registry can report a missing id with
                // queue and session context; this method only returns false.
                if (!_registry.TryGetVA(vaId, out IVirtualAgent va, $"Queue: {QueueName} Session: {sess.SessionID} Action: {nameof(BrokerSeekerOfferToVA)}: -"))
                {
                    return false; // If we couldn't find the Virtual Agent with that id, no point in going any further with this method
                }

                // Timeout in milliseconds, read from the database on every call and reused for
                // each agent call that follows.
                int timeout = VATimeoutHelpers.GetVirtualAgentTimeout(vaId);

                // Check that Virtual Agent available
                var state = VirtualAgentState.Offline;

                // RunTimedOperation returns false if GetState has not finished within the timeout,
                // and the operation keeps running because it is not cancelled. If GetState throws
                // in time, awaiting it rethrows the exception into the catch below. state starts
                // as Offline, so a value that was never set cannot count as Online.
                if (!await VATimeoutHelpers.RunTimedOperation(() => state = va.GetState(), timeout))
                {
                    TimeoutHandler(nameof(IVirtualAgent.GetState), vaId, sess.SessionID, timeout);
                }
                else if (state != VirtualAgentState.Online)
                {
                    // Not online, no point in going any further with this method
                    Log.Warn($"Queue: {QueueName} Session: {sess.SessionID} Action: {nameof(BrokerSeekerOfferToVA)}: -Virtual Agent not online when brokering a seeker offer");
                    return false;
                }

                // Offer the seeker to the va, and get the accepted flag back
                bool accepted = false;

                // accepted keeps its false default unless IncomingSeekerOffer returns within the
                // timeout, so an agent that is too slow is normally treated as declining.
                await VATimeoutHelpers.RunTimedOperation(() =>
                    accepted = va.IncomingSeekerOffer(sess.SessionID, sess.IMQueue.QueueName, sess.QueueID, sess.Seeker.Email,
                        sess.Question, prevState), timeout);

                if (accepted)
                {
                    // Adding the session here is what lets SeekerConnected, BrokerMessageToVA and
                    // the disconnect calls find it; TryAdd returning false for an id that is
                    // already present is ignored.
                    AddToOpenSessions(sess, vaId);
                }

                string name = _registry.GetVirtualAgentName(vaId);
                var logText = accepted ? "ACCEPTED" : "DECLINED";
                Log.Debug($"Virtual Agent ({name}) {logText} SESSION WITH SEEKER {sess.Seeker.Email} in queue {QueueName} with sessionId {sess.SessionID}");
                return accepted;
            }
            catch (Exception e)
            {
                // Any exception, including one from an agent call rethrown by RunTimedOperation,
                // is logged and the offer is reported as declined.
                Log.Error($"Queue: {QueueName} Session: {sess.SessionID} Action: {nameof(BrokerSeekerOfferToVA)}: -Exception in " + e.TargetSite.Name, e);
                return false;
            }
        }

        /// <summary>
        /// Tells the virtual agent the seeker connected. This must be called after the BrokerSeekerOfferToVA method returns true
        /// </summary>
        /// <param name="vaId"></param>
        /// <param name="sessionId"></param>
        /// <returns></returns>
        public override async Task<bool> SeekerConnected(int vaId, int sessionId)
        {
            Log.Debug($"Going to connect seeker (session ID - {sessionId}) and virtual agent (ID - {vaId})");

            try
            {
                // The session must have been added by an accepted offer; the stored
                // VirtualAgentSession also supplies the seeker email for the final log line.
                if (!OpenSessions.TryGetValue(sessionId, out VirtualAgentSession vaSession))
                {
                    Log.Error($"Queue: {QueueName} Session: {sessionId} Action: {nameof(SeekerConnected)}: -SessionID not found in open sessions when seeker connected");
                    return false;
                }

                if (!_registry.TryGetVA(vaId, out IVirtualAgent va, $"Queue: {QueueName} Session: {sessionId} Action: {nameof(SeekerConnected)}: -"))
                {
                    return false; // If we couldn't find the Virtual Agent with that id, no point in going any further with this method
                }

                int timeout = VATimeoutHelpers.GetVirtualAgentTimeout(vaId);

                // Check that Virtual Agent available
                var state = VirtualAgentState.Offline;
                // On timeout, TimeoutHandler runs a keep-alive disconnect, which removes the
                // session from OpenSessions, and the connect then fails.
                if (!await VATimeoutHelpers.RunTimedOperation(() => state = va.GetState(), timeout))
                {
                    TimeoutHandler(nameof(IVirtualAgent.GetState), vaId, sessionId, timeout);
                    return false;
                }
                else if (state != VirtualAgentState.Online)
                {
                    Log.Warn($"Queue: {QueueName} Session: {sessionId} Action: {nameof(SeekerConnected)}: -Virtual Agent not online when connecting a seeker");
                    return false;
                }

                var vaName = _registry.GetVirtualAgentName(vaId);
                var success = false;
                // Both a timeout and an explicit false from the agent fail the connect, but only
                // the timeout starts the keep-alive disconnect; after a false the session stays
                // open.
                if (!await VATimeoutHelpers.RunTimedOperation(() => success = va.SeekerConnected(sessionId), timeout))
                {
                    TimeoutHandler(nameof(IVirtualAgent.SeekerConnected), vaId, sessionId, timeout);
                    return false;
                }
                else if (!success)
                {
                    Log.Error($"Queue: {QueueName} Session: {sessionId} Action: {nameof(SeekerConnected)}: -Virtual Agent returned false on seeker connected");
                    return false;
                }
                
                var seekerEmail = vaSession.Session.Seeker.Email;
                Log.Debug($"Virtual Agent ({vaName}) Successfully CONNECTED WITH SEEKER {seekerEmail} in queue {QueueName} with sessionId {sessionId}");
                return true;
            }
            catch (Exception e)
            {
                Log.Error($"Queue: {QueueName} Session: {sessionId} Action: {nameof(SeekerConnected)}: -Exception in " + e.TargetSite.Name, e);
                return false;
            }
        }

        public override async Task<bool> BrokerMessageToVA(int vaId, int sessionId, string email, string message)
        {
            Log.Debug($"Queue: {QueueName} Session: {sessionId} Action: {nameof(BrokerMessageToVA)}: -Going to send message from seeker (email - {email}) to virtual agent (ID - {vaId})");

            try
            {
                // Compensates for the scenario where the merging takes place faster than the open sessions clean up. 
                // This happens if the old session disconnects unexpectedly
                DateTime started = DateTime.UtcNow;
                // Polls every 100 ms for up to 3 seconds, about 30 checks, and a session that is
                // already present skips the wait entirely.
                while (!OpenSessions.ContainsKey(sessionId) && (DateTime.UtcNow - started).TotalSeconds < 3.0)
                    await Task.Delay(100);

                // Checked again after the loop because the loop also ends when the 3 seconds run
                // out.
                if (!OpenSessions.ContainsKey(sessionId))
                {
                    Log.Warn($"Queue: {QueueName} Session: {sessionId} Action: {nameof(BrokerMessageToVA)}: -SessionID not found in open sessions when brokering message to Virtual Agent");
                    return false;
                }

                // Get the virtual agent object from the registry
                if (!_registry.TryGetVA(vaId, out IVirtualAgent va, $"Queue: {QueueName} Session: {sessionId} Action: {nameof(BrokerMessageToVA)}: -"))
                {
                    // If we couldn't find the Virtual Agent with that id, no point in going any further with this method
                    return false;
                }

                int timeout = VATimeoutHelpers.GetVirtualAgentTimeout(vaId);

                // Check that Virtual Agent available
                var state = VirtualAgentState.Offline;
                if (!await VATimeoutHelpers.RunTimedOperation(() => state = va.GetState(), timeout))
                {
                    TimeoutHandler(nameof(IVirtualAgent.GetState), vaId, sessionId, timeout);
                    return false;
                }
                else if (state != VirtualAgentState.Online)
                {
                    Log.Error($"Queue: {QueueName} Session: {sessionId} Action: {nameof(BrokerMessageToVA)}: -Virtual Agent state is not online when brokering a message");
                    return false;
                }

                // Send the message to the VA and return the result
                bool msgReceived = false;
                // The agent must return true; a false is logged and reported as a failure without
                // disconnecting the session.
                if (!await VATimeoutHelpers.RunTimedOperation(() => msgReceived = va.ReceiveMessage(sessionId, email, message), timeout))
                {
                    TimeoutHandler(nameof(IVirtualAgent.ReceiveMessage), vaId, sessionId, timeout);
                    return false;
                }
                else if (!msgReceived)
                {
                    Log.Error($"Queue: {QueueName} Session: {sessionId} Action: {nameof(BrokerMessageToVA)}: -Virtual Agent returned false on receive message");
                    return false;
                }

                string name = _registry.GetVirtualAgentName(vaId);
                Log.Debug($"Queue: {QueueName} Session: {sessionId} Action: {nameof(BrokerMessageToVA)}: -Virtual Agent ({name}) Successfully RECEIVED MESSAGE from {email}");
                return true;
            }
            catch (Exception e)
            {
                Log.Error($"Queue: {QueueName} Session: {sessionId} Action: {nameof(BrokerMessageToVA)}: -Exception in " + e.TargetSite.Name, e);
                return false;
            }
        }

        public override async Task<bool> BrokerSeekerDisconnected(int vaId, int sessionId)
        {
            Log.Debug($"Going to tell the virtual agent (ID - {vaId}) that the seeker has disconnected (session ID - {sessionId})");

            try
            {
                // vaSession is read now because the entry is removed below, and its seeker email
                // is still needed for the final log line.
                if (!OpenSessions.TryGetValue(sessionId, out VirtualAgentSession vaSession))
                {
                    Log.Warn($"Queue: {QueueName} Session: {sessionId} Action: {nameof(BrokerSeekerDisconnected)}: -SessionID not found in open sessions when brokering session disconnected to Virtual Agent");
                    return false;
                }
                if (!_registry.TryGetVA(vaId, out IVirtualAgent va, $"Queue: {QueueName} Session: {sessionId} Action: {nameof(BrokerSeekerDisconnected)}: -"))
                {
                    // If we couldn't find the Virtual Agent with that id, no point in going any further with this method
                    return false;
                }

                int timeout = VATimeoutHelpers.GetVirtualAgentTimeout(vaId);

                // Check that Virtual Agent available
                var state = VirtualAgentState.Offline;
                if (!await VATimeoutHelpers.RunTimedOperation(() => state = va.GetState(), timeout))
                {
                    TimeoutHandler(nameof(IVirtualAgent.GetState), vaId, sessionId, timeout);
                    return false;
                }
                else if (state != VirtualAgentState.Online)
                {
                    Log.Error($"Queue: {QueueName} Session: {sessionId} Action: {nameof(BrokerSeekerDisconnected)}: -Virtual Agent state is not online when brokering a disconnected session");
                    return false;
                }

                // SeekerDisconnected returns nothing, so only completion within the timeout is
                // checked; on timeout TimeoutHandler runs and the method still goes on to report
                // success.
                if (!await VATimeoutHelpers.RunTimedOperation(() => va.SeekerDisconnected(sessionId), timeout))
                {
                    TimeoutHandler(nameof(IVirtualAgent.SeekerDisconnected), vaId, sessionId, timeout);
                }
                // Removes the entry directly, without a ExtensionManager.ChangeState call, and
                // does nothing if TimeoutHandler has already removed it.
                RemoveSession(sessionId);
                var vaName = _registry.GetVirtualAgentName(vaId);
                var seekerEmail = vaSession.Session.Seeker.Email;
                Log.Debug($"Queue: {QueueName} Session: {sessionId} Action: {nameof(BrokerSeekerDisconnected)}: -Virtual Agent ({vaName}) DISCONNECTED WITH SEEKER {seekerEmail} in queue {QueueName} with sessionId {sessionId}");
                return true;
            }
            catch (Exception e)
            {
                Log.Error($"Queue: {QueueName} Session: {sessionId} Action: {nameof(BrokerSeekerDisconnected)}: -Exception in " + e.TargetSite.Name, e);
                return false;
            }
        }

        /// <summary>
        /// Virtual agent has disconnected from a session and the seeker can chat with a human next
        /// </summary>
        /// <param name="sessionId"></param>
        /// <param name="keepAlive"></param>
        /// <returns></returns>
        public override bool DisconnectVirtualAgent(int sessionId, bool keepAlive)
        {
            try
            {
                // Looked up before RemoveFromOpenSessions runs, since that call deletes the entry
                // that supplies the agent id, its name and the seeker email for the logs.
                if (!OpenSessions.TryGetValue(sessionId, out VirtualAgentSession vaSession))
                {
                    Log.Warn($"Queue: {QueueName} Session: {sessionId} Action: {nameof(DisconnectVirtualAgent)}: -SessionId not found in open sessions when disconnecting the Virtual Agent");
                    return false;
                }

                int vaId = vaSession.VirtualAgentId;
                var vaName = _registry.GetVirtualAgentName(vaId);
                ISession session = vaSession.Session;

                Log.Debug($"Queue: {QueueName} Session: {sessionId} Action: {nameof(DisconnectVirtualAgent)}: -Received notice that the virtual agent (ID - {vaId}) has disconnected from the session (session ID - {sessionId}) with the flag to keepAlive set to {keepAlive}");

                // RemoveFromOpenSessions repeats the lookup, so it also returns false if another
                // caller removed the session in the meantime or if the agent's props cannot be
                // found.
                if (!RemoveFromOpenSessions(sessionId, keepAlive))
                {
                    return false;
                    // If the session is not found, it has been removed. This means the virtual agent has directed the user to a new session.  We can't just remove it now, 
                    // or it will become queued and given an empty session
                }

                // keepAlive only picks the log text here; its real effect comes through the
                // ChangeState call inside RemoveFromOpenSessions.
                if (keepAlive)
                {
                    Log.Debug($"Virtual Agent ({vaName}) Successfully INITIATED DISCONNECTION (and kept the session alive) " +
                        $"FROM SEEKER {session.Seeker.Email} in queue {QueueName} with sessionId {sessionId}");
                }
                else
                {
                    Log.Debug($"Virtual Agent ({vaName}) Successfully INITIATED DISCONNECTION (and sending the session to the Completed state) " +
                        $"FROM SEEKER {session.Seeker.Email} in queue {QueueName} with sessionId {sessionId}");
                }

                return true;
            }
            catch (Exception e)
            {
                Log.Error($"Queue: {QueueName} Session: {sessionId} Action: {nameof(DisconnectVirtualAgent)}: -Exception in " + e.TargetSite.Name, e);
                return false;
            }
        }

        /// <summary>
        /// Removing session from our collection of open sessions
        /// </summary>
        /// <param name="sessionId"></param>
        /// <param name="keepAlive"></param>
        public override bool RemoveFromOpenSessions(int sessionId, bool keepAlive)
        {
            try
            {
                if (!OpenSessions.TryGetValue(sessionId, out VirtualAgentSession vaSession))
                {
                    Log.Warn($"Queue: {QueueName} Session: {sessionId} Action: {nameof(RemoveFromOpenSessions)}: -SessionId not found in open sessions when attempting to remove the session");
                    return false;
                }

                Log.Debug($"Queue: {QueueName} Session: {sessionId} Action: {nameof(RemoveFromOpenSessions)}: -PluginManager is removing the session from it's list of open sessions -- with a keepAlive value of " + keepAlive);
                int vaId = vaSession.VirtualAgentId;

                // If the agent's props are missing, the session stays in OpenSessions and no state
                // change happens.
                if (!_registry.TryGetVAProperties(vaId, out VirtualAgentProps props, $"Queue: {QueueName} Session: {sessionId} Action: {nameof(RemoveFromOpenSessions)}: -"))
                {
                    return false;
                }

                // The entry is removed before ChangeState, so if ChangeState throws, the session
                // is already gone from OpenSessions and the catch returns false.
                RemoveSession(sessionId);

                // props.Type and keepAlive go to the extension manager, which decides the
                // session's next state.
                ExtensionManager.ChangeState(vaSession.Session, props.Type, keepAlive);

                return true;
            }
            catch (Exception e)
            {
                Log.Error($"Queue: {QueueName} Session: {sessionId} Action: {nameof(RemoveFromOpenSessions)}: -Exception in " + e.TargetSite.Name, e);
                return false;
            }
        }

        /// <summary>
        /// The removed value is discarded, and an id that is not present is ignored.
        /// </summary>
        private void RemoveSession(int sessionId)
        {
            OpenSessions.TryRemove(sessionId, out var _);
        }

        /// <summary>
        /// Static because it only touches the shared OpenSessions; it returns false when the
        /// session id is already present and leaves the earlier entry in place.
        /// </summary>
        private static bool AddToOpenSessions(ISession session, int vaId)
        {
            return OpenSessions.TryAdd(session.SessionID, new VirtualAgentSession(session, vaId));
        }

        /// <summary>
        /// Handles the timeout of a named operation, such that the triage system is stabalized
        /// </summary>
        /// <param name="operation">Name of the operation that timed out</param>
        /// <param name="vaId">Id of the virtual agent associated with the session</param>
        /// <param name="sessionId">Id of the timed out session</param>
        /// <param name="timeout">Number of milliseconds allowed before timeout</param>
        private void TimeoutHandler(string operation, int vaId, int sessionId, int timeout)
        {
            // The keep-alive disconnect removes the session from OpenSessions and calls
            // ChangeState with keepAlive true; if the session is not in OpenSessions, it only logs
            // a warning and nothing else changes.
            Log.Error($"Queue: {QueueName} Session: {sessionId} Action: {nameof(TimeoutHandler)}: -Virtual agent exceeded it's timeout limit {timeout} ms on operation {operation}, disconnecting session {sessionId} virtual agent with ID {vaId}");
            // DisconnectVirtualAgent moves the session to Failed/Dequeued, and plugs it back into the system. We dont want to killl the session ;)
            DisconnectVirtualAgent(sessionId, true);
        }
    }
}
