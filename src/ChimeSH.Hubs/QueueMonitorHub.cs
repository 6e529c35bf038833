/*
 * SignalR hub through which managers watch and act on queue sessions. Each connection is
 * registered in the static SubscribersByQueue map under every queue its user may read, on connect
 * and on reconnect, and is removed on disconnect. OnSessionUpdate, called statically from outside
 * the hub, uses that map to push state changes to those connections. Client calls check the user's
 * highest role in the session's queue before reading sessions or passing pick, kill and complete
 * to IpcPipes, and they answer failures with an empty list, false or a result code instead of
 * throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Chime.Enums;
using DataLayer;
using DataLayer.DTOs.Monitoring;
using log4net;
using Microsoft.AspNet.SignalR;
using QueueBot.Interfaces;
using QueueBot.Interfaces.HubInterfaces;

namespace ChimeSH.Hubs
{
    /// <summary>
    /// Queue monitoring for managers (dashboard monitor page): the sessions of a queue, pick, kill and complete, and the
    /// session state changes of the queues of the connected user.
    /// </summary>
    [Microsoft.AspNet.SignalR.Hubs.HubName("QueueMonitorHub")]
    public class QueueMonitorHub : Hub<IQueueMonitorHubClient>, IQueueMonitorHub
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Maps a queue id to connection ids; it is static so every hub instance, which SignalR
        /// creates per call, shares it.
        /// </summary>
        private static readonly ConnectionMapping<int> SubscribersByQueue = new ConnectionMapping<int>();
        /// <summary>
        /// Static code has no hub Context, so pushes go through the hub context taken from
        /// GlobalHost.
        /// </summary>
        private static IHubContext<IQueueMonitorHubClient> HubContext => GlobalHost.ConnectionManager.GetHubContext<QueueMonitorHub, IQueueMonitorHubClient>();

        public override Task OnConnected()
        {
            Subscribe();
            return base.OnConnected();
        }

        public override Task OnReconnected()
        {
            // Subscribe skips queues that already hold this connection, so a reconnect adds no
            // duplicates.
            Subscribe();
            return base.OnReconnected();
        }

        public override Task OnDisconnected(bool stopCalled)
        {
            // Removes the connection from each queue the user can read, mirroring Subscribe.
            foreach (var queueId in QueuesOfUser())
            {
                SubscribersByQueue.Remove(queueId, Context.ConnectionId);
            }
            return base.OnDisconnected(stopCalled);
        }

        public List<MonitorSession> GetQueueMonitoringDetails(int queueId)
        {
            try
            {
                // Agent level or above in this queue is needed; otherwise the caller gets an empty
                // list, as on an error.
                if (ChimeRoleProvider.GetMaximumRoleForUserInQueue(Context.User?.Identity?.Name, queueId) < MaxRolePermissions.AgentLevel)
                {
                    return new List<MonitorSession>();
                }
                var sessions = Model.Dashboard.MonitorSessionRepo.GetMonitoringSessions(new List<int> { queueId });
                // Overlays the states held in the in-memory session cache on the rows read from
                // the repository.
                SessionCache.Instance.PatchMonitorSessionStates(sessions);
                return sessions;
            }
            catch (Exception ex)
            {
                Log.Error($"Exception in {ex.TargetSite.Name}", ex);
                return new List<MonitorSession>();
            }
        }

        public PickChatResultCode PickSession(string sessionGuid)
        {
            try
            {
                var agent = Context.User?.Identity?.Name;
                var queueId = DashboardData.Instance.GetSessionDetails(sessionGuid).QueueID;
                var expertId = ExpertData.Instance.GetExpertIdLoginName(agent);
                // A negative id from GetExpertIdLoginName is treated as a user with no expert row,
                // and picking is refused.
                if (expertId < 0 || ChimeRoleProvider.GetMaximumRoleForUserInQueue(agent, queueId) < MaxRolePermissions.AgentLevel)
                {
                    Log.Error($"{nameof(PickSession)}: user {agent} may not pick session {sessionGuid} in queue {queueId}");
                    return PickChatResultCode.NotAlive;
                }
                Log.Info($"{nameof(PickSession)} user {agent} picking session: {sessionGuid} in queue {queueId}");
                // Blocks the hub call until IpcPipes answers.
                return IpcPipes.Instance.PickSession(queueId, sessionGuid, expertId, true).Result;
            }
            catch (Exception ex)
            {
                Log.Error($"Exception in {ex.TargetSite.Name}", ex);
                return PickChatResultCode.UnknownError;
            }
        }

        public bool KillSession(string sessionGuid) => EndSession(sessionGuid, true);

        public bool CompleteSession(string sessionGuid) => EndSession(sessionGuid, false);

        private bool EndSession(string sessionGuid, bool kill)
        {
            try
            {
                var agent = Context.User?.Identity?.Name;
                var queueId = DashboardData.Instance.GetSessionDetails(sessionGuid).QueueID;
                // Ending a session needs only ReportViewer level, while picking needs AgentLevel.
                if (ChimeRoleProvider.GetMaximumRoleForUserInQueue(agent, queueId) < MaxRolePermissions.ReportViewer)
                {
                    return false;
                }
                Log.Warn($"Manager {agent} {(kill ? "killing" : "completing")} session: {sessionGuid}");
                var expertId = ExpertData.Instance.GetExpertIdLoginName(agent);
                if (kill)
                {
                    // Who killed the session is logged only when the manager has an expert id; the
                    // kill goes ahead either way.
                    if (expertId >= 0)
                    {
                        SessionLoggingData.Instance.LogSessionKilledBy(sessionGuid, expertId);
                    }
                    IpcPipes.Instance.KillSession(sessionGuid);
                }
                else
                {
                    // A session that is no longer open can't be completed; killing has no such
                    // check.
                    if (!SessionLoggingData.Instance.IsSessionOpen(sessionGuid))
                    {
                        return false;
                    }
                    if (expertId >= 0)
                    {
                        SessionLoggingData.Instance.LogSessionCompletedBy(sessionGuid, expertId);
                    }
                    IpcPipes.Instance.CompleteSession(sessionGuid);
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.Error($"Exception in {ex.TargetSite.Name}", ex);
                return false;
            }
        }

        /// <summary>Sends a session's state change to the monitors subscribed to its queue.</summary>
        public static void OnSessionUpdate(SessionStateChangedEventArgs arg)
        {
            try
            {
                // ToList takes a snapshot of the connections before the send runs on another
                // thread.
                var connections = SubscribersByQueue.GetConnections(arg.QueueID).ToList();
                if (connections.Count > 0)
                {
                    // Sent on the thread pool so the caller isn't held up by the send.
                    Task.Run(() => HubContext.Clients.Clients(connections).OnSessionUpdate(arg));
                }
            }
            catch (Exception ex)
            {
                Log.Error($"Exception in {ex.TargetSite.Name}", ex);
            }
        }

        private void Subscribe()
        {
            try
            {
                // Only queues that don't yet list this connection are added, so OnConnected and
                // OnReconnected together register it once.
                foreach (var queueId in QueuesOfUser().Where(q => !SubscribersByQueue.GetConnections(q).Contains(Context.ConnectionId)))
                {
                    SubscribersByQueue.Add(queueId, Context.ConnectionId);
                }
            }
            catch (Exception ex)
            {
                Log.Error($"Exception in {ex.TargetSite.Name}: {ex.Message}", ex);
            }
        }

        private List<int> QueuesOfUser()
        {
            var user = Context.User?.Identity?.Name;
            // A connection with no user name subscribes to no queues.
            return user == null ? new List<int>() : ChimeRoleProvider.GetROQueueIdsForUser(user);
        }
    }
}
