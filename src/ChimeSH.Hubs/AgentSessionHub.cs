/*
 * Two SignalR hubs serve the agent web UI. AgentSessionHub tracks connections by login name and by
 * the "sessionId" query-string value. On connect it replays a session's earlier conversation
 * activities. It pushes each newly enqueued activity to connections that belong to both the
 * recipient and that session, tells session subscribers when a session ends, and relays messages
 * an agent types back through the bot as a reply. AgentMonitorHub subscribes each connection to
 * the queues its expert belongs to, answers monitoring, pick and decline requests, and broadcasts
 * session-state and concurrent-chat changes. All connection maps are static and shared by every
 * hub instance, so the static handlers reach clients through HubContext.
 */
using Chime.Enums;
using Chime.Settings;
using Chime.Utils;
using DataLayer;
using log4net;
using Microsoft.AspNet.SignalR;
using QueueBot;
using QueueBot.Core;
using QueueBot.Interfaces;
using QueueBot.Interfaces.HubInterfaces;
using QueueBot.Teams;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ChimeSH.Modules;
using Microsoft.Bot.Schema;
using Newtonsoft.Json;

namespace ChimeSH.Hubs
{
	#region SignalR hubs used by webui

	// Note: Methods in the inherited Hub base class are NOT directly callable by clients.
	[Microsoft.AspNet.SignalR.Hubs.HubName("AgentSessionHub")]
	public class AgentSessionHub : Microsoft.AspNet.SignalR.Hub<IAgentSessionHubClient>, IAgentSessionHub
	{
		private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
		/// <summary>
		/// Named logger that AgentSessionHub uses only in SendMessage, to dump the outgoing reply
		/// as JSON.
		/// </summary>
		private static readonly ILog BotLogger = LogManager.GetLogger("BotFrameworkLogger");

		// map of SIP URI to SignalR Hub connections
		private static readonly ConnectionMapping<SipUri> UserConnections = new ConnectionMapping<SipUri>();

		// map of session IDs to SignalR Hub connections
		private static readonly ConnectionMapping<int> SubscribersBySession = new ConnectionMapping<int>();

		/// <summary>
		/// Runs once, before the type is first used. The handler is static, so a single
		/// subscription serves all connections instead of one per hub instance.
		/// </summary>
		static AgentSessionHub()
		{
			// automagically posts new messages to all agents on the relevant SignalR Groups (session and agent)
			QueueBot.Teams.ConversationSink.Instance.ActivityEnqueued += OnActivityEnqueued;
		}

		/// <summary>
		/// Resolved on every access. The static handlers need it because they run outside a hub
		/// call and have no Context or Clients of their own.
		/// </summary>
		private static Microsoft.AspNet.SignalR.IHubContext<IAgentSessionHubClient> HubContext
		              => GlobalHost.ConnectionManager.GetHubContext<AgentSessionHub, IAgentSessionHubClient>();

		#region Overrides of Hub

		/// <summary>
		/// Registers the connection under the login name and, when the query string holds a
		/// parsable sessionId, under that session too. An anonymous connection (no identity name)
		/// is not tracked and gets no history.
		/// </summary>
		public override Task OnConnected()
		{
			try {
				var username = Context.User?.Identity?.Name;
				if (username != null) {
					UserConnections.Add(username, Context.ConnectionId);

                    // this is used to update the chat window with new messages
                    if (int.TryParse(Context.QueryString["sessionId"], out int sessionId))
                    {
					    SubscribersBySession.Add(sessionId, Context.ConnectionId);
                    }
					
					Log.Info($"{nameof(OnConnected)}: Connected SignalR for agent webclient for {username} session {sessionId}: SignalR connectionID: {Context.ConnectionId} transport=\"{Context.GetTransport()}\"");
					// Sends the history off the connect path so the lookups don't delay the
					// handshake. If sessionId didn't parse, TryParse leaves it 0 and the replay
					// runs for session 0.
					ThreadPool.QueueUserWorkItem(state => SendConversationMessagesSoFar(Context.ConnectionId, sessionId, username));
				}
			} catch (Exception ex) {
				// Exceptions are swallowed so base.OnConnected still runs and the connection
				// completes.
				Log.Error($"Exception in {ex.TargetSite.Name}: {ex.Message}", ex);
			}

			return base.OnConnected();
		}

		/// <summary>
		/// Loads the session's activities as seen by "sip:" plus the login name. It converts each
		/// one to an AgentUIMessage, using the bot credentials and queue names, and sends the whole
		/// list in one OnMessages call to that single connection. Failures are only logged, so the
		/// client just gets no history.
		/// </summary>
		private static void SendConversationMessagesSoFar(string connectionId, int sessionId, string username)
		{
			try {
				var activitiesForSessionId = QueueBot.Teams.ConversationSink.Instance.GetActivitiesForSessionId(sessionId, $"sip:{username}");
				var queueNames = DataLayer.QueueData.Instance.QueueNames();
				var botIds = BotMessagingModule.GetQueueCredentials().ToList();
				var model = activitiesForSessionId.Select(a => new AgentUIMessage(a, botIds, queueNames)).ToList();

                Log.Debug($"Sending previous messages for {username} session {sessionId} SignalR connectionID: {connectionId}\r\n{ListMessages(model)}");
                HubContext.Clients.Client(connectionId).OnMessages(model);
			} catch (Exception ex) {
				Log.Error($"Exception in {ex.TargetSite.Name}: {ex.Message}", ex);
			}
		}

		/// <summary>
		/// Builds log text only: one line per message with its ID, its UTC timestamp in the
		/// long-time ("T") format and its name.
		/// </summary>
		private static string ListMessages(List<AgentUIMessage> messages)
		{
			var builder = new StringBuilder();
			foreach (var message in messages) {
				builder.AppendLine($"Msg ID {message.ID} {message.TimestampUTC:T} {message.Name}");
			}
			return builder.ToString();
		}

		/// <summary>
		/// Undoes OnConnected's registrations. stopCalled is true when the client closed the
		/// connection and false when it timed out, which decides whether it is logged as Info or
		/// Warn. Unlike OnConnected, this has no try/catch.
		/// </summary>
		public override Task OnDisconnected(bool stopCalled)
		{
			var username = Context.User?.Identity?.Name;
			if (username != null) {
				UserConnections.Remove(username, Context.ConnectionId);
				// Removes from the session map only when the id parses, matching OnConnected,
				// which added it only under the same condition.
				if (int.TryParse(Context.QueryString["sessionId"], out int sessionId)) {
					SubscribersBySession.Remove(sessionId, Context.ConnectionId);
				}
				
				if (stopCalled) {
					Log.Info($"{nameof(OnDisconnected)}: Disconnected SignalR for agent webclient for {username} session {sessionId}: SignalR connectionID: {Context.ConnectionId} transport=\"{Context.GetTransport()}\" client disconnected");
				} else {
					Log.Warn($"{nameof(OnDisconnected)}: Stopped SignalR for agent webclient for {username} session {sessionId}: SignalR connectionID: {Context.ConnectionId} transport=\"{Context.GetTransport()}\" connection timed out");
				}
			}

			return base.OnDisconnected(stopCalled);
		}

		/// <summary>
		/// A reconnecting client keeps its connection id. Each map is checked first so the id is
		/// added back only when it is missing, never twice.
		/// </summary>
		public override Task OnReconnected()
		{
			var username = Context.User?.Identity?.Name;
			if (username != null)
			{
				if (!UserConnections.GetConnections(username).Contains(Context.ConnectionId))
				{
					UserConnections.Add(username, Context.ConnectionId);
				}

				if (int.TryParse(Context.QueryString["sessionId"], out int sessionId)) {
					if (!SubscribersBySession.GetConnections(sessionId).Contains(Context.ConnectionId))
					{
						SubscribersBySession.Add(sessionId, Context.ConnectionId);
					}
				}
				
				Log.Info($"{nameof(OnReconnected)}: Reconnected SignalR for agent webclient for {username} session {sessionId}: SignalR connectionID: {Context.ConnectionId} transport=\"{Context.GetTransport()}\"");
			}

			return base.OnReconnected();
		}

		#region Sink event handlers

		/// <summary>
		/// Runs for every activity the conversation sink enqueues. A message reaches only
		/// connections that are both subscribed to its session and owned by its recipient. Example:
		/// session 42 has subscribers {A,B,C} and the recipient has connections {B,D}, so only B
		/// receives it.
		/// </summary>
		static void OnActivityEnqueued(object sender, Activity activity)
		{
			try {
				var contextData = ChimeContextData.FromChannelData(activity);
				// Activities that carry no Chime context data are ignored entirely.
				if (contextData == null) return;

                if (ChimeSettings.Logging.LogSignalREvents)
                {
                    Log.Debug($"Message activity, Session {contextData.SessionID}\r\n{JsonConvert.SerializeObject(activity, Formatting.Indented)}");
                }

                var sessionId = contextData.SessionID;
				// A SessionID of 0 means the activity isn't tied to a session, so it is dropped
				// after optional logging.
				if (sessionId == 0) {
                    if (ChimeSettings.Logging.LogSignalREvents)
                    {
                        Log.Debug($"Message activity, without ChimeContextData:\r\n{JsonConvert.SerializeObject(activity, Formatting.Indented)}");
                    }

					return;
				}

				// Queue names and bot credentials are reloaded for each activity. AgentUIMessage
				// needs them to build the message model.
				var queueNames = DataLayer.QueueData.Instance.QueueNames();
				var botIds = BotMessagingModule.GetQueueCredentials().ToList();
				var messages = new List<AgentUIMessage> { new AgentUIMessage(activity, botIds, queueNames) };
				var sessionConnections = SubscribersBySession.GetConnections(sessionId).ToList();
                if (ChimeSettings.Logging.LogSignalREvents)
                {
                    Log.Debug($"Session {contextData.SessionID}: active SignalR connections for session: {sessionConnections.Stringify()}");
                }

                var recipientSip = contextData.RecipientSip?.Replace("sip:", string.Empty);
                var connectedUserConnections = UserConnections.GetConnections(recipientSip).ToList();

				// The intersection keeps other agents watching the same session from receiving
				// messages addressed to someone else.
				var intersect = connectedUserConnections.Intersect(sessionConnections).ToList();
			    if (ChimeSettings.Logging.LogSignalREvents)
                {
                    Log.Debug($"Session {contextData.SessionID}: dispatching message activity to SignalR connection: {intersect.Stringify()}");
                }

				Log.Debug($"{nameof(OnActivityEnqueued)}: Session {contextData.SessionID}: Message activity for {recipientSip}, SignalR connections {intersect.Stringify()}\r\n{ListMessages(messages)}");
				HubContext.Clients.Clients(intersect).OnMessages(messages);
			} catch (Exception ex) {
				Log.Error($"Exception in {ex.TargetSite.Name}", ex);
			}
		}

	    /// <summary>
	    /// Only the three closing states produce OnSessionEnded, sent to every connection
	    /// subscribed to the session whatever its user. All other state changes are ignored here.
	    /// </summary>
	    public static void OnSessionUpdate(SessionStateChangedEventArgs args)
	    {
	        try
	        {
	            var sessionID = args.SessionID;
	            var sessionConnections = SubscribersBySession.GetConnections(sessionID).ToList();

	            if (args.CurrentState == SessionState.Seeker_Closed ||
	                args.CurrentState == SessionState.Session_Abandoned ||
	                args.CurrentState == SessionState.Shared_Session_Closed)
	            {
	                HubContext.Clients.Clients(sessionConnections).OnSessionEnded(new SessionEndedEvent(args.SessionID, args.CurrentState));
	            }
	            
	        }
	        catch (Exception ex)
	        {
	            Log.Error($"{nameof(OnSessionUpdate)}: Exception in {ex.TargetSite.Name}", ex);
	        }
        }

	    #endregion	Sink event handlers

        #endregion	

        #region Implementation of IAgentSessionHub

        /// <summary>
        /// Callable from the client. The session comes from the caller's connection query string,
        /// not from msg. The session must be cached and Connected, and the caller must be a
        /// participating expert. The reply is built from the last activity the agent can see in
        /// that session and handed to BotMessagingModule for the session's queue.
        /// </summary>
        public void SendMessage(AgentMessageModel msg)
		{
			try {
				var agent = Context.User?.Identity?.Name;

				if (agent == null) {
					Log.Warn($"{nameof(SendMessage)}: Unable to determine agent for connection {Context.ConnectionId}");
					return;
				}

				if (!int.TryParse(Context.QueryString["sessionId"], out int sessionId)) {
					Log.Warn($"{nameof(SendMessage)}: Unable to determine SessionID for connection {Context.ConnectionId}");
					return;
				}

				// Linear search over the cached sessions. A session missing from the cache counts
				// the same as one that isn't Connected.
				var session = SessionCache.Instance.AllSessions.FirstOrDefault(s => s.SessionID == sessionId);
			    if (session == null || (session.CurrentState != SessionState.Connected))
			    {
			        // An abandoned session is only logged: the caller gets no notification and no
			        // SessionEnded, and the method falls through to the checks below.
			        if (session != null && session.CurrentState == SessionState.Session_Abandoned)
			        {
			            Log.Info($"{nameof(SendMessage)}: Session {sessionId} is {session.CurrentState} when agent {agent} is trying to send a message to seeker");
                    }
			        else
			        {
                        if (session != null)
			            {
			                Log.Warn($"{nameof(SendMessage)}: Cannot send message: Session {sessionId} is {session.CurrentState}");
			                Clients.Caller.OnNotify(AgentNotificationMessage.Error($" Cannot send message: Session {sessionId} is {session.CurrentState}"));
                            // SessionEnded tells the UI to close the chat. A missing session is
                            // reported as Shared_Session_Closed because there is no real state to
                            // send.
                            Clients.Caller.OnSessionEnded(new SessionEndedEvent(sessionId, session.CurrentState));
			            }
			            else
			            {
			                Log.Warn($"{nameof(SendMessage)}: No connected session found with session ID: {sessionId}");
                            Clients.Caller.OnNotify(AgentNotificationMessage.Error($" Cannot send message: Session {sessionId} not found"));
                            Clients.Caller.OnSessionEnded(new SessionEndedEvent(sessionId, SessionState.Shared_Session_Closed));
                        }

			            return;
			        }
			    }

			    // The caller's login must map to an expert listed as a participant of this
			    // session. Otherwise the UI is told the session has ended for them.
			    var expert = ExpertPool.Instance.GetByLoginName(agent);
			    var participatingExpertIDs = DashboardData.Instance.GetParticipatingAgentsForSession(sessionId);
			    if (expert == null || !participatingExpertIDs.Contains(expert.ID))
			    {
			        Log.Warn($"{nameof(SendMessage)}: Agent {agent} expertID: {expert?.ID} not found as member of chat session {sessionId}");
			        Clients.Caller.OnNotify(AgentNotificationMessage.Error("Cannot send message: You are not assigned to this chat session"));
			        Clients.Caller.OnSessionEnded(new SessionEndedEvent(sessionId, SessionState.Shared_Session_Closed));
			        return;
			    }

			    // The reply is based on the agent's most recent activity in the session. Without
			    // one there is no conversation reference to reply to, so the send is refused.
			    var participantMessages = QueueBot.Teams.ConversationSink.Instance.GetActivitiesForSessionId(sessionId, $"sip:{agent}");
			    var lastConversation = participantMessages.LastOrDefault();
			    if (lastConversation == null)
			    {
			        Log.Warn($"{nameof(SendMessage)}: No last message found for agent {agent} in chat session {sessionId}");
			        Clients.Caller.OnNotify(AgentNotificationMessage.Error("Cannot send message at this time"));
			        return;
			    }

                // Bot Framework's CreateReply copies the conversation and reply-to id and sets
                // From to the original Recipient and Recipient to the original From.
                var reply = lastConversation.CreateReply(msg.Text);
				// When the new recipient id lacks the "28:" prefix, From and Recipient are swapped
				// back so the message goes out in the same direction as the activity it is based
				// on.
				if (!reply.Recipient.Id.StartsWith("28:"))
				{
					// When bot impersonates an agent to the seeker for an agent sent message, recipient/from need to be reversed
					var swap = reply.From;
					reply.From = reply.Recipient;
					reply.Recipient = swap;
				}
                    
				reply.ChannelData = null;
				// Tags the outgoing reply with the session id and the sending expert in place of
				// any channel data it had.
				reply.ChannelData = new AgentMessageContextData(sessionId, expert);

				Log.Debug($"{nameof(SendMessage)}: Sending message {msg.Text} as {agent} for session {sessionId} in queue {session.QueueID}");
				BotLogger.Info($"{nameof(AgentSessionHub)}.{nameof(SendMessage)}: Agent WebUI message request:\r\n{JsonConvert.SerializeObject(reply, Formatting.Indented, BotMessagingModule.SkipNullJsonSettings)}");

				// The success notice is sent only after HandleMessage returns. Any exception lands
				// in the catch below and the caller sees the exception's message.
				BotMessagingModule.HandleMessage(session.QueueID, reply);
				Clients.Caller.OnNotify(AgentNotificationMessage.Success("Message sent"));
				Log.Debug($"{nameof(SendMessage)}: Sent message as {agent} for session {sessionId} in queue {session.QueueID}");
			} catch (Exception ex)
			{
			    Log.Error($"{nameof(SendMessage)}: Exception in {ex.TargetSite.Name}", ex);
                Clients.Caller.OnNotify(AgentNotificationMessage.Error($"Cannot send message at this time:\r\n{ex.Message}"));
            }
		}

		#endregion
	}

    #endregion



	#region SignalR hubs used by webui

	/// <summary>
	/// Provides information related to queue monitoring (popup monitor + monitoring page)
	/// </summary>
	// Note: Methods in the inherited Hub base class are NOT directly callable by clients.
	[Microsoft.AspNet.SignalR.Hubs.HubName("AgentMonitorHub")]
	public class AgentMonitorHub : Microsoft.AspNet.SignalR.Hub<IAgentMonitorHubClient>, IAgentMonitorHub
	{
		/// <summary>
		/// Per-class logger, separate from AgentSessionHub's.
		/// </summary>
		private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		// map of SIP addresses to Hub connection IDs
		// these are used to send notifications to individual agents for open sessions they are authenticated seekers on
		private static readonly ConnectionMapping<string> UserConnections = new ConnectionMapping<string>();

		// map of queues to Hub connection IDs
		// these are used to deliver queue monitoring updates to agents
		private static readonly ConnectionMapping<int> SubscribersByQueue = new ConnectionMapping<int>();
		/// <summary>
		/// Same per-access hub context as AgentSessionHub, for use by the static event handlers
		/// below.
		/// </summary>
		private static Microsoft.AspNet.SignalR.IHubContext<IAgentMonitorHubClient> HubContext => GlobalHost.ConnectionManager.GetHubContext<AgentMonitorHub, IAgentMonitorHubClient>();

		#region Hub events

		/// <summary>
		/// Maps login name to expert SIP URI to queue ids and subscribes the connection to each
		/// queue. Queue membership is read when the connection is made; a later change is picked up
		/// only when the connection reconnects (which only adds) or connects again.
		/// </summary>
		public override Task OnConnected()
		{
			try {
				var agent = Context.User?.Identity?.Name; // LoginName of the agent that's connecting
				if (agent != null) {
					UserConnections.Add(agent, Context.ConnectionId);

					var agentSip = DataLayer.ExpertData.Instance.GetExpertUri(agent);
					List<int> queueIds = DataLayer.ExpertData.Instance.GetQueueIDsForExpert(agentSip);

					Log.Info($"Connected SignalR for {agent} for queues {string.Join(", ", queueIds)}: {Context.ConnectionId} transport=\"{Context.GetTransport()}\"");
					foreach (var queueId in queueIds) {
						SubscribersByQueue.Add(queueId, Context.ConnectionId);
					}
				}
			} catch (Exception ex) {
				Log.Error($"Exception in {ex.TargetSite.Name}: {ex.Message}", ex);
			}

			return base.OnConnected();
		}

		/// <summary>
		/// Reads the expert's queue list again at disconnect time, instead of storing the list from
		/// connect, and removes the connection from each queue in it.
		/// </summary>
		public override Task OnDisconnected(bool stopCalled)
		{
			// see http://stackoverflow.com/questions/20414458/cant-get-correct-identity-name-in-signalR-disconnected-event
			// Claims, including Name are retained in the hub.
			var agent = Context.User?.Identity?.Name; // LoginName of the agent that's connecting
			if (agent != null) {
				UserConnections.Remove(agent, Context.ConnectionId);

				var agentSip = DataLayer.ExpertData.Instance.GetExpertUri(agent);
				List<int> queueIds = DataLayer.ExpertData.Instance.GetQueueIDsForExpert(agentSip);

				if (stopCalled) {
                    Log.Info($"Disconnected SignalR for {agent} for queues {string.Join(", ", queueIds)}: {Context.ConnectionId} transport=\"{Context.GetTransport()}\" client disconnected");
                }
				else {
					Log.Warn($"Disconnected SignalR for {agent} for queues {string.Join(", ", queueIds)}: {Context.ConnectionId} transport=\"{Context.GetTransport()}\" connection timed out");
                }

				foreach (var queueId in queueIds) {
					SubscribersByQueue.Remove(queueId, Context.ConnectionId);
				}
			}

			return base.OnDisconnected(stopCalled);
		}

		/// <summary>
		/// Re-adds the user mapping and any queue subscriptions that are missing. The membership
		/// checks keep existing entries from being duplicated.
		/// </summary>
		public override Task OnReconnected()
		{
			// see http://stackoverflow.com/questions/20414458/cant-get-correct-identity-name-in-signalR-disconnected-event
			// Claims, including Name are retained in the hub.
			var agent = Context.User?.Identity?.Name; // LoginName of the agent that's connecting
			if (agent != null) {
				if (!UserConnections.GetConnections(agent).Contains(Context.ConnectionId)) {
					UserConnections.Add(agent, Context.ConnectionId);
				}

				var agentSip = DataLayer.ExpertData.Instance.GetExpertUri(agent);
				List<int> queueIds = DataLayer.ExpertData.Instance.GetQueueIDsForExpert(agentSip);

				Log.Info($"Reconnected SignalR for {agent} for queues {string.Join(", ", queueIds)}: {Context.ConnectionId} transport=\"{Context.GetTransport()}\"");
				foreach (var queueId in queueIds) {
					if (!SubscribersByQueue.GetConnections(queueId).Contains(Context.ConnectionId)) {
						SubscribersByQueue.Add(queueId, Context.ConnectionId);
					}
				}
			}

			return base.OnReconnected();
		}

		#endregion

		#region Implementation of IAgentMonitorHub

		/// <summary>
		/// Returns an empty list rather than throwing, both when the caller's role is too low and
		/// on any error, so the client can't tell a refusal from an empty queue.
		/// </summary>
		public List<DataLayer.DTOs.Monitoring.MonitorSession> GetQueueMonitoringDetails(int queueId)
		{
			try
			{
				var agent = Context.User?.Identity?.Name;
				var role = ChimeRoleProvider.GetMaximumRoleForUserInQueue(agent, queueId);
				// Roles are compared by order, so any role ranked below Seeker in this queue is
				// refused.
				if (role < MaxRolePermissions.Seeker) {
					Log.Error($"{nameof(GetQueueMonitoringDetails)}: Could not get monitoring details - user {agent} only has role {role} in queue {queueId}");
					return new List<DataLayer.DTOs.Monitoring.MonitorSession>();
				}

				var sessions = Model.Dashboard.MonitorSessionRepo.GetMonitoringSessions(new List<int> { queueId });
				// The repository's sessions are passed through SessionCache's patch step before
				// they are returned.
				SessionCache.Instance.PatchMonitorSessionStates(sessions);

				return sessions;
			} catch(Exception ex)
			{
				Log.Error($"Exception in {ex.TargetSite.Name}", ex);
				return new List<DataLayer.DTOs.Monitoring.MonitorSession>();
			}
		}

		/// <summary>
		/// No role check here. The result covers every queue the caller's expert belongs to. A
		/// missing identity is only logged and the lookup still runs with a null name.
		/// </summary>
		public List<DataLayer.DTOs.Monitoring.MonitorSession> GetAgentMonitoringDetails()
		{
			try
			{
				var agent = Context.User?.Identity?.Name;
				if (agent == null) {
					Log.Warn($"{nameof(GetAgentMonitoringDetails)}: Could not determine user for connection");
				}

			    var agentSip = DataLayer.ExpertData.Instance.GetExpertUri(agent);
				var sessions = Model.Dashboard.MonitorSessionRepo.GetMonitoringSessions(DataLayer.ExpertData.Instance.GetQueueIDsForExpert(agentSip));
				SessionCache.Instance.PatchMonitorSessionStates(sessions);

				return sessions;
			} catch (Exception ex) {
				Log.Error($"Exception in {ex.TargetSite.Name}", ex);
				return new List<DataLayer.DTOs.Monitoring.MonitorSession>();
			}
		}

		/// <summary>
		/// Checks the caller's role in the target queue and resolves their expert id, then asks
		/// IpcPipes to assign the session. A negative expert id means the login isn't known.
		/// </summary>
		public PickChatResultCode PickSession(QueueBot.Interfaces.HubInterfaces.AgentPickChatModel args)
		{
			try {
				var agent = Context.User?.Identity?.Name;
				var role = ChimeRoleProvider.GetMaximumRoleForUserInQueue(agent, args.QueueId);
				if (role < MaxRolePermissions.Seeker) {
					Log.Error($"{nameof(PickSession)}: Could not pick session - user {agent} only has role {role}");
					return PickChatResultCode.NotAlive;
				}

				var expertId = DataLayer.ExpertData.Instance.GetExpertIdLoginName(agent);
				if (expertId < 0) {
					Log.Error($"{nameof(PickSession)}: Could not pick session - unable to get expert ID for user {agent}");
					return PickChatResultCode.NotAlive;
				}

			    Log.Info($"{nameof(PickSession)} user {agent} picking session: {args.SessionGuid} in queue {args.QueueId}");

                var result = IpcPipes.Instance.PickSession(args.QueueId, args.SessionGuid, expertId);

				// Both branches return the same code. A failed pick is only logged in addition.
				if (result.Result != PickChatResultCode.Success) {
					Log.Error($"{nameof(PickSession)}: user {agent} Could not pick session {args.SessionGuid} - {result.Result}");
					return result.Result;
				}

				return result.Result;
			} catch (Exception ex)
			{
				Log.Error($"Exception in {ex.TargetSite.Name}", ex);
				return PickChatResultCode.UnknownError;
			}
		}

		/// <summary>
		/// Same checks as PickSession, but the IpcPipes call returns no result. Success means only
		/// that DeclineSession returned without throwing.
		/// </summary>
		public PickChatResultCode DeclineSession(QueueBot.Interfaces.HubInterfaces.AgentPickChatModel args)
		{
			try {
				var agent = Context.User?.Identity?.Name;
				var role = ChimeRoleProvider.GetMaximumRoleForUserInQueue(agent, args.QueueId);
				if (role < MaxRolePermissions.Seeker) {
					Log.Error($"{nameof(DeclineSession)}: Could not decline session - user {agent} only has role {role}");
					return PickChatResultCode.NotAlive;
				}

				var expertId = DataLayer.ExpertData.Instance.GetExpertIdLoginName(agent);
				if (expertId < 0) {
					Log.Error($"{nameof(DeclineSession)}: Could not decline session - unable to get expert ID for user {agent}");
					return PickChatResultCode.NotAlive;
				}

                Log.Info($"{nameof(DeclineSession)} user {agent} declining session: {args.SessionGuid} in queue {args.QueueId}");

				IpcPipes.Instance.DeclineSession(args.QueueId, args.SessionGuid, expertId);

				return PickChatResultCode.Success;
			} catch (Exception ex)
			{
				Log.Error($"Exception in {ex.TargetSite.Name}", ex);
				return PickChatResultCode.UnknownError;
			}
		}

		#region Session state transition event handlers

		/// <summary>
		/// Broadcasts every session state change, except archiving, to all connections subscribed
		/// to the session's queue. Example: session 42 in queue 7 moving to Seeker_Closed reaches
		/// every connection subscribed to queue 7.
		/// </summary>
		public static void OnSessionUpdate(SessionStateChangedEventArgs arg)
		{
			int queueId;
			List<string> connections;
			try {
				if (arg.CurrentState == SessionState.Session_Archived) {
                    // Session is already deleted from the database so calling DataLayer.DashboardData.Instance.GetMonitoringSessions(queueId) would be pointless
                    return;
				}

				queueId = arg.QueueID;
			    // The subscriber list is copied on the calling thread before the background task
			    // starts, so the task sends to the connections present when the event arrived.
			    connections = SubscribersByQueue.GetConnections(queueId).ToList();

                // Calling semi-interactive methods could freeze the session pipe event.
				System.Threading.Tasks.Task.Run(
					() => {
						try {
						    var logConnections = new StringBuilder($"Sending session state update for session {arg.SessionID} {arg.PreviousState} => {arg.CurrentState} to subscribers for queue {queueId}:\r\n");
						    foreach (var connection in connections)
						    {
						        logConnections.AppendLine($"\t{connection}");
						    }

						    Log.Info(logConnections.ToString());
                            // The log lists each target connection before the send, which helps
                            // trace which monitors were notified.
                            HubContext.Clients.Clients(connections).OnSessionUpdate(arg);
						} catch (Exception ex) {
							Log.Error($"Exception in {ex.TargetSite.Name}", ex);
						}
					});
			} catch (Exception ex) {
				Log.Error($"Exception in {ex.TargetSite.Name}", ex);
			}
		}

		/// <summary>
		/// Sends the change to every connection of the expert's login, whatever queue those
		/// connections watch. An id missing from the expert pool sends nothing.
		/// </summary>
		public static void OnExpertConcurrentChatsChanged(ExpertConcurrentSeekerChangedEventArgs args)
		{
			try {
				var expertId = args.ExpertId;
				var expert = QueueBot.Core.ExpertPool.Instance.Get(expertId);
				if (expert != null) {
					var connections = UserConnections.GetConnections(expert.LoginName).ToList();
					HubContext.Clients.Clients(connections).OnExpertConcurrentChatsChanged(args);
				}
			} catch (Exception ex) {
				Log.Error($"Exception in {ex.TargetSite.Name}", ex);
			}
		}

		#endregion

		#endregion
	}

	#endregion
}
