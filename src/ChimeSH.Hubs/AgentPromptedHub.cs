/*
 * Pushes queue chat prompts to agents over SignalR and logs the front end's acknowledgements.
 * Connection callbacks resolve the authenticated login name to an expert and record that expert's
 * URI against the connection ID in a static map shared by every hub instance. The static
 * PromptAgent entry point chooses invite, broadcast or hunt delivery by prompt type, and each
 * delivery looks up the target agents' connection IDs in that map before sending. Clients then
 * call NotificationDisplayed or NotificationNotDisplayed, which only write log entries.
 */
using log4net;
using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Hubs;
using Chime.Utils;
using Chime.IPC.Messages;
using Newtonsoft.Json;
using QueueBot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Chime.Enums;
using Microsoft.AspNet.SignalR.Messaging;
using QueueBot.Interfaces;
using System.Web;
using System.Web.UI;

namespace ChimeSH.Hubs
{
    [HubName("AgentPromptedHub")]
    public class AgentPromptedHub : Hub
    {
       private static readonly log4net.ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

       /// <summary>
       /// The static prompt senders run outside any hub call, so they reach clients through a hub
       /// context fetched from the global connection manager on each access.
       /// </summary>
       private static IHubContext HubContext
       {
           get { return GlobalHost.ConnectionManager.GetHubContext<AgentPromptedHub>(); }
       }

        /// <summary>
        /// This is static because SignalR makes a new hub instance for each call. It maps each
        /// expert URI to all of that expert's open connection IDs, so an agent with several
        /// connections gets every prompt on each of them.
        /// </summary>
        private static readonly ConnectionMapping<SipUri> AgentConnections = new ConnectionMapping<SipUri>();

        public override Task OnConnected()
        {
            try
            {
                // Only authenticated users whose login name resolves to an expert are tracked;
                // anyone else still connects but is never sent a prompt.
                var loginName = Context.User?.Identity?.Name;
                if (loginName != null)
                {
                    var expert = QueueBot.Core.ExpertPool.Instance.GetByLoginName(loginName);
                    if (expert != null)
                    {
                        AgentConnections.Add(expert.Uri, Context.ConnectionId);
                        Log.Info($"AgentPromptedHub: Connected SignalR for {expert.Uri}: {Context.ConnectionId} transport=\"{Context.GetTransport()}\"");
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed so that base.OnConnected still runs and the
                // connection is not refused.
                Log.Error($"Exception in {ex.TargetSite.Name}: {ex.Message}", ex);
            }

            return base.OnConnected();
        }

        public override Task OnDisconnected(bool stopCalled)
        {
            var loginName = Context.User?.Identity?.Name;
            if (loginName != null)
            {
                var expert = QueueBot.Core.ExpertPool.Instance.GetByLoginName(loginName);
                if (expert != null)
                {
                    AgentConnections.Remove(expert.Uri, Context.ConnectionId);

                    // The connection is removed for both clean closes and timeouts; stopCalled
                    // only decides whether the event is logged as info or as a warning.
                    if (stopCalled)
                    {
                        Log.Info($"AgentPromptedHub: Disconnected SignalR for {loginName}: {Context.ConnectionId} transport=\"{Context.GetTransport()}\" client disconnected");
                    }
                    else
                    {
                        Log.Warn($"AgentPromptedHub: Disconnected SignalR for {loginName}: {Context.ConnectionId} transport=\"{Context.GetTransport()}\" connection timed out");
                    }
                }
            }

            return base.OnDisconnected(stopCalled);
        }

        public override Task OnReconnected()
        {
            var loginName = Context.User?.Identity?.Name;

            if (loginName != null)
            {
                var expert = QueueBot.Core.ExpertPool.Instance.GetByLoginName(loginName);

                if (expert != null)
                {
                    // This puts a reconnecting connection back into the map if it is missing, so
                    // that prompts reach it again.
                    if (!AgentConnections.GetConnections(expert.Uri).Contains(Context.ConnectionId))
                    {
                        AgentConnections.Add(expert.Uri, Context.ConnectionId);
                    }

                    Log.Info($"Reconnected SignalR for {loginName}: {Context.ConnectionId} transport=\"{Context.GetTransport()}\"");
                }
            }

            return base.OnReconnected();
        }

        /// <summary>
        /// Prompt types other than the three handled here are only logged as errors and nothing is
        /// sent.
        /// </summary>
        public static void PromptAgent(AgentPromptedMessage msg)
        {
            switch (msg.PromptType)
            {
                case AgentPromptedMessage.PromptMessageType.Invite:
                    PromptInvite(msg);
                    break;
                case AgentPromptedMessage.PromptMessageType.Broadcast:
                    PromptBroadcast(msg);
                    break;
                case AgentPromptedMessage.PromptMessageType.Hunt:
                    PromptHunt(msg);
                    break;
                default:
                    Log.Error($"Invalid agent prompt type: {msg.PromptType}");
                    break;
            }
        }

        private static void PromptHunt(AgentPromptedMessage msg)
        {
            // Only the first session is used, and its AgentUri picks the recipient. If Sessions is
            // empty or that URI is null, nothing is sent or logged.
            var session = msg.Sessions.FirstOrDefault();
            var acceptingAgent = session?.AgentUri;
            if (acceptingAgent != null)
            {
                var connectionIds = AgentConnections.GetConnections(acceptingAgent).ToList();
                if(connectionIds.Any())
                {
                    Log.Info($"Sending hunt notification for queue {msg.QueueId} Session: {session.SessionId} To agent: {acceptingAgent} CorrelationID: {msg.CorrelationID}\r\n" +
                             $"SignalR ConnectionIDs: " + connectionIds.Stringify());
                    HubContext.Clients.Clients(connectionIds).PromptAgent(msg);
                }
                else
                {
                    // Here the agent is known but has no live connection, so the prompt is dropped
                    // with a warning.
                    Log.Warn($"Unable to send hunt notification for queue {msg.QueueId} Session: {session.SessionId} To agent: {acceptingAgent} CorrelationID: {msg.CorrelationID}\r\n" +
                             $"No signalR connections for agent {acceptingAgent}");
                }
            }
        }

        private static void PromptBroadcast(AgentPromptedMessage msg)
        {
            StringBuilder sb = new StringBuilder();

            var expertList = DataLayer.QueueData.Instance.GetExpertsInQueue(msg.QueueId);
            // If the queue is not found, no expert counts as disabled.
            var disabledAgents = QueueController.GetQueue(msg.QueueId)?.DisabledExperts ?? new HashSet<int>();

            // An expert is prompted only if the queue does not mark it disabled and its NoChats
            // flag is not set.
            List<SipUri> activeAgents = expertList.Where(a => !disabledAgents.Contains(a.id) && !a.NoChats).Select(a => new SipUri(a.uri)).ToList();
            sb.AppendLine($"Sending broadcast notification for queue {msg.QueueId}");
            sb.AppendLine("Sessions: " +
                          string.Join(", ", msg.Sessions.Select(s => s.SessionId)));

            List<SipUri> targetedAgents = new List<SipUri>();
            foreach (var activeAgent in activeAgents)
            {
                var connectionIds = AgentConnections.GetConnections(activeAgent).ToList();
                if (connectionIds.Any())
                {
                    targetedAgents.Add(activeAgent);
                    // The same message object is reused for every agent. Its sessions are stamped
                    // with the current agent just before that agent's send, and after the loop
                    // they hold the URI of the last agent targeted.
                    msg.Sessions.ForEach(
                        session =>
                        {
                            session.AgentUri = activeAgent;
                        });

                    HubContext.Clients.Clients(connectionIds).PromptAgent(msg);
                }
            }
            // Example: if active agents A and B are found but only B has connections, only B is
            // prompted and the log reads "To agents B".
            sb.AppendLine("To agents " + string.Join(",", targetedAgents));
            Log.Debug(sb.ToString());
        }

        private static void PromptInvite(AgentPromptedMessage msg)
        {
            StringBuilder sb = new StringBuilder();

            // First() throws InvalidOperationException when Sessions is empty, unlike the hunt
            // path.
            var session = msg.Sessions.First();
            var acceptingAgent = session.AgentUri;
            if (acceptingAgent != null)
            {
                var connectionIds = AgentConnections.GetConnections(acceptingAgent).ToList();
                if (connectionIds.Any())
                {
                    sb.AppendLine($"Sending invite notification for queue {msg.QueueId}");
                    sb.AppendLine($"Session: {session.SessionId}");
                    sb.AppendLine($"To agent: {acceptingAgent}");

                    HubContext.Clients.Clients(connectionIds).PromptAgent(msg);
                }
            }
            // When the agent is null or has no connections, the builder is still empty and a blank
            // debug entry is written.
            Log.Debug(sb.ToString());
        }

        /// <summary>
        /// Clients send this payload to report whether the notification window for a session
        /// opened. reasonNotOpened is only read on the not-displayed path.
        /// </summary>
        public class NotificationAck
        {
            public int sessionId { get; set; }
            public Guid correlationID { get; set; }
            public string reasonNotOpened { get; set; }
        }

        public void NotificationDisplayed(int sessionId, Guid correlationID)
        {
            string loginName = Context.User?.Identity?.Name;
            string connectionID = Context.ConnectionId;

            Log.Info($"{nameof(NotificationDisplayed)}: Front-end opened notification window for session {sessionId} for user {loginName} connectionID: {connectionID}, correlationID: {correlationID}");
        }

        /// <summary>
        /// This accepts the acknowledgement as a single object and forwards it to the flat-argument
        /// form, so both produce the same log line.
        /// </summary>
        public void NotificationDisplayed(NotificationAck response)
        {
            NotificationDisplayed(response.sessionId, response.correlationID);
        }

        public void NotificationNotDisplayed(NotificationAck response)
        {
            var sessionId = response.sessionId;
            var correlationID = response.correlationID;
            string loginName = Context.User?.Identity?.Name;
            string connectionID = Context.ConnectionId;
            string reason = response.reasonNotOpened;
            // The reason text comes from the client as sent and is appended to the warning.
            Log.Warn($"{nameof(NotificationNotDisplayed)}: Front-end did not open notification window for session {sessionId} for user {loginName} connectionID: {connectionID}, correlationID: {correlationID}\r\n" +
                $"\tBecause: " + reason);
        }
    }
}
