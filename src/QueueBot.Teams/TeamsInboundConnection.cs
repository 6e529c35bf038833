using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Chime.Enums;
using QueueBot.Base;
using QueueBot.Interfaces;
using log4net;
using Microsoft.Bot.Connector;
using Microsoft.Bot.Connector.Authentication;
using Microsoft.Bot.Schema;
using Newtonsoft.Json;
using System.Reflection;
using DataLayer;
using System.Text;
using DataLayer.Eventing;
using Chime.Settings;
using AdaptiveCards;
using Chime.DirectoryServices;
using DataLayer.DTOs;
using Microsoft.Bot.Schema.Teams;
using Nito.AsyncEx;
using System.Threading;
using Chime.IPC;
using Chime.IPC.Messages;
using DataLayer.DTOs.Queue;

namespace QueueBot.Teams
{
    // ReSharper disable once UnusedType.Global
    public partial class TeamsInboundConnection : InboundConnectionBase
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public override string LocalUri
        {
            get { return SeekerSession.Bot.ID; }
        }

        public ChatID ChatID
        {
            get { return SeekerSession.ChatId; }
        }

        /// <summary>
        /// An "Eid" entry in the seeker data takes precedence over the bot sender ID.
        /// </summary>
        public string SeekerId
        {
            get
            {
                if (Seeker.GetSeekerData().TryGetValue("Eid", out var eid))
                {
                    return eid;
                }

                return SeekerSession.Sender.ID;
            }
        }

        public string SeekerName
        {
            get { return Seeker.SeekerDN; }
        }

        public string SeekerLocale
        {
            get { return Seeker.Locale; }
        }

        public string SeekerEmail
        {
            get { return Seeker.Email; }
        }

        public string ChannelId
        {
            get
            {
                // An "OriginalChannelId" entry in the seeker data overrides the seeker session's
                // own channel.
                if (Seeker.GetSeekerData().TryGetValue("OriginalChannelId", out var origChannelId))
                {
                    return origChannelId;
                }

                return SeekerSession.ChannelId;
            }
        }

        private AttachmentHandler AttachmentHandler { get; }

        private BotChatSession SeekerSession { get; }
        /// <summary>
        /// Keyed by the agent's SIP URI, at most one bot session per agent. This is a plain
        /// Dictionary with no locking.
        /// </summary>
        private Dictionary<SipUri, AgentBotSession> AgentSessions { get; }

        public bool TryGetAgentSession(SipUri agentUri, out AgentBotSession session)
        {
            return this.AgentSessions.TryGetValue(agentUri, out session);
        }

        public TeamsInboundConnection(IncomingTeamsChatConnection incoming, ISession session)
            : base(session, incoming)
        {
            this.SeekerSession = incoming.Session;
            // Tags the seeker's bot session with this Chime session so lookups can find it.
            this.SeekerSession.ChimeSessionId = session.SessionID;
            this.AgentSessions = new Dictionary<SipUri, AgentBotSession>();
            this.AttachmentHandler = new AttachmentHandler(this.Session.SessionID);
        }

        /// <summary>
        /// One instance is created per command message. Parse chooses the subclass and Handle runs
        /// it.
        /// </summary>
        private abstract class AgentCommand
        {
            protected AgentCommand(string commandText)
            {
                this.CommandText = commandText;
            }

            protected string CommandText { get; }

            public abstract Task Handle(TeamsInboundConnection connection, SipUri agentUri, AgentBotSession agentSession);
        }

        private static class AgentCommands
        {
            /// <summary>
            /// Null text becomes empty and matches nothing, so ordinary messages fall through as
            /// null. The first match wins. Exact "/sr" and "/invite" are tested before their longer
            /// forms, and "/meeting", "/tools" and "/context" are case-sensitive prefix tests while
            /// the rest ignore case.
            /// </summary>
            public static AgentCommand Parse(string cmdText)
            {
                var command = cmdText?.Trim() ?? string.Empty;

                if (AgentEndChatCommand.Parse(command))
                {
                    return new AgentEndChatCommand(command);
                }

                if (AgentHelpCommand.Parse(command))
                {
                    return new AgentHelpCommand(command);
                }

                if (AgentStandardReplyPickerCommand.Parse(command))
                {
                    return new AgentStandardReplyPickerCommand(command);
                }

                if (AgentSendStandardReplyCommand.Parse(command))
                {
                    return new AgentSendStandardReplyCommand(command);
                }

                if (AgentInvitePickerCommand.Parse(command))
                {
                    return new AgentInvitePickerCommand(command);
                }

                if (AgentInviteSearchCommand.Parse(command))
                {
                    return new AgentInviteSearchCommand(command);
                }

                if (AgentInviteCommand.Parse(command))
                {
                    return new AgentInviteCommand(command);
                }

                if (AgentCreateMeetingCommand.Parse(command))
                {
                    return new AgentCreateMeetingCommand(command);
                }

                if (AgentOpenContextWindowCommand.Parse(command))
                {
                    return new AgentOpenContextWindowCommand(command);
                }

                if (ManagerClearChatIdCommand.Parse(command))
                {
                    return new ManagerClearChatIdCommand(command);
                }

                return null;
            }
        }

        /// <summary>
        /// Sends a join card for the session's online meeting to the seeker. If no conference URI
        /// results, only the agent is told.
        /// </summary>
        private class AgentCreateMeetingCommand : AgentCommand
        {
            public AgentCreateMeetingCommand(string commandText) : base(commandText)
            {
            }

            public override async Task Handle(TeamsInboundConnection connection, SipUri agentUri,
                AgentBotSession agentSession)
            {
                try
                {
                    await connection.Session.CreateOnlineMeeting();
                    var conferenceUri = connection.Session.ConferenceUri;

                    if (!string.IsNullOrEmpty(conferenceUri))
                    {
                        var card = new AdaptiveCard(ChimeSettings.Engine.AdaptiveCardVersion)
                        {
                            Body =
                                {
                                    new AdaptiveTextBlock { Text = $"Please join the [screeenshare session]({conferenceUri})" },
                                },
                            Actions = new List<AdaptiveAction>()
                            {
                                new AdaptiveOpenUrlAction
                                {
                                    // new Uri throws on a malformed address, which the catch below
                                    // logs. Nothing is sent in that case.
                                    Url = new Uri(conferenceUri),
                                    Title = "Join Screenshare",
                                },
                            },
                        };

                        await connection.Session.SendTextToSeeker(string.Empty, new ChimeAttachmentData(new[] { card.ToAttachment() }), null);
                    }
                    else
                    {
                        await agentSession.SendMessageToUser("Cannot create online meeting", chimeContext: new ChimeContextData(connection.Session, agentUri));
                    }
                }
                catch (Exception e)
                {
                    Log.Error($"Exception in {e.TargetSite.Name}: {e.Message}", e);
                }
            }

            public static bool Parse(string text)
            {
                return text.StartsWith("/meeting");
            }
        }

        /// <summary>
        /// Brings another agent into the chat through a new direct conversation, using a bot alias
        /// reserved for that agent and session.
        /// </summary>
        private class AgentInviteCommand : AgentCommand
        {
            private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

            private const string CommandPrefix = "/selectAgent";

            public static bool Parse(string text)
            {
                return text.StartsWith(AgentInviteCommand.CommandPrefix, StringComparison.OrdinalIgnoreCase);
            }

            private IIMQueue Queue { get; set; }

            private TeamsQueueListener Listener
            {
                get { return this.Queue.QueueListener as TeamsQueueListener; }
            }

            private ISession Session { get; set; }

            private int SessionID
            {
                get { return this.Session.SessionID; }
            }

            private InviteeAgent Invitee { get; }

            private InviterAgent Inviter { get; set; }

            /// <summary>
            /// A fresh ID per invite attempt, so the log lines and the error shown to the inviter
            /// can be matched up.
            /// </summary>
            private string CorrelationID { get; } = $"inviteAgent-{Guid.NewGuid()}";

            public AgentInviteCommand(string text) : base(text)
            {
                // The invitee UPN is whatever text follows the prefix, for example "/selectAgent
                // jdoe" gives "jdoe".
                this.Invitee = new InviteeAgent(this.CommandText.Replace(AgentInviteCommand.CommandPrefix, string.Empty).Trim());
            }

            /// <summary>
            /// The handling of sending a XFER policy invite to an agent
            /// Creates a new chat with the agent
            /// </summary>
            /// <param name="connection">The ChimeHTTP client sent a request to the participants endpoint with a seeker DMZ policy message 
            /// OR an agent sent the /selectAgent command from an existing chat</param>
            /// <param name="inviterUri">The sip URI of the ChimeHTTP client, spoofed as the seeker URI</param>
            public override async Task Handle(TeamsInboundConnection connection, SipUri inviterUri, AgentBotSession inviterSession)
            {
                this.Queue = connection.Queue;
                this.Session = connection.Session;
                // The inviter's expert record is found by AgentId, which is set only for queue
                // members in AddAgentSession.
                this.Inviter = new InviterAgent(inviterUri, inviterSession, this.Queue.ExpertList[inviterSession.AgentId], this.Session);

                Log.Info($"{nameof(AgentInviteCommand)} {this.CorrelationID} Session {this.SessionID} inviting {this.Invitee.Upn} from {this.Inviter.SipUri}");

                // This is checked before any credentials are reserved, so there is nothing to
                // release on this path.
                if (connection.TryGetAgentSession(this.Invitee.SipUri, out _))
                {
                    await this.HandleAgentAlreadyInChat();
                    return;
                }

                this.Invitee.Agent = this.Queue.ExpertList.GetByLoginName(this.Invitee.Upn);
                // Null BotCredentials means no alias was free. activeSessionIds lists the sessions
                // that hold the agent's aliases.
                var activeSessionIds = this.Invitee.ReserveBotCredentials(this.Listener, this.Session);

                if (this.Invitee.BotCredentials == null)
                {
                    await this.HandleNoBotCredentialsAvailable(activeSessionIds);
                    return;
                }

                // https://github.com/MicrosoftDocs/bot-docs/issues/346
                AppCredentials.TrustServiceUrl(this.Queue.Routing.DefaultServiceUrl, DateTime.MaxValue);

                // The connector stays open until the invite completes. For a normal invite that
                // includes the wait for a reply.
                using (var connectorClient = new CustomConnector(new Uri(this.Queue.Routing.DefaultServiceUrl), this.Invitee.BotCredentials, this.Queue.Routing.WebUIOnly))
                {
                    this.Invitee.ChannelAccount = await this.FindUser(connectorClient);

                    // The alias reserved above must be released on every early exit after
                    // reservation.
                    if (this.Invitee.ChannelAccount == null)
                    {
                        await this.Inviter.SendMessage($"Error inviting agent {this.Invitee.Upn} - Unable to resolve a Teams ID\r\nCorrelation ID: {CorrelationID}");
                        this.Invitee.Release();
                        return;
                    }

                    // CreateOrGetDirectConversation is only valid for Teams channel ID
                    var conversationResponse = await connectorClient.CreateOrGetDirectConversation(this.Invitee.BotCredentials.GetBotChannelAccount(), this.Invitee.ChannelAccount, ChimeSettings.Directory.AzureAD.AzureADTenantID);

                    this.Invitee.ConversationId = conversationResponse.Id;

                    if (ChimeSettings.Debug.SimulateBotSessionTrackingError)
                    {
                        this.SimulateChatTrackingError();
                    }

                    // Validate the conversation id isn't being tracked by another agent
                    var newConversationId = new ChatID(this.Invitee.ConversationId);
                    // A conversation already tracked by BotSessionCache belongs to a live bot
                    // session, possibly in another Chime session. Reusing it would route the
                    // agent's messages there.
                    if (BotSessionCache.Instance.IsTracking(newConversationId))
                    {
                        await this.HandleChatTrackingError(newConversationId);
                        return;
                    }

                    // The IPC notice goes out before the invite itself is sent.
                    IpcSender.SendMessage(new AgentChannelStartedMessage(this.Invitee.ConversationId, this.Queue.ID, AgentChannelType.AgentConnection, this.Invitee.Agent, this.SessionID));

                    // With AutoConnect the agent is added at once. Otherwise the call waits for
                    // the agent's yes or no or the timeout.
                    if (this.Queue.Router.RoutingOptions.HasFlag(RoutingOptions.AutoConnect))
                    {
                        await this.Invitee.SendAutoInvite(connectorClient, this.Inviter, this.SendWebUIInvite);
                    }
                    else
                    {
                        await this.Invitee.SendInvite(connectorClient, this.Inviter, this.SendWebUIInvite);
                    }
                }
            }

            private async Task HandleChatTrackingError(ChatID newConversationId)
            {
                Log.Error($"Unable to create chat session to invite agent {this.Invitee.Upn} in session {this.SessionID} - {this.CorrelationID}\r\n" +
                          $"Agent already has an active chat with this ID: {this.Invitee.ConversationId}");
                BotSessionCache.Instance.PrintAll();

                // -1 means the conversation wasn't found in the cache. It is never shown to the
                // inviter because only positive IDs are appended.
                var chimeSessionId = -1;
                if (BotSessionCache.Instance.TryGet(newConversationId, out var botSession))
                {
                    chimeSessionId = botSession.ChimeSessionId;
                    var otherChimeSession = this.Queue.SessionList.GetSession(botSession.ChimeSessionId);
                    var sessionState = otherChimeSession?.State;

                    Log.Error($"{this.Invitee.Upn} is active in Chime session {botSession.ChimeSessionId}, State = {sessionState}\r\n" +
                     $"Initial message activity received at: {botSession.FirstActivity().Timestamp?.ToString("O")}\r\n" +
                     $"Last message activity received at: {botSession.MostRecentActivity().Timestamp?.ToString("O")}");
                }

                // The conversation already belongs to this session, so it is reported as an
                // existing invite rather than as busy.
                if (chimeSessionId == this.SessionID)
                {
                    await this.HandleAgentAlreadyInChat();
                    return;
                }

                var errorMsg = $"Error inviting agent **{this.Invitee.Upn}** - Agent is busy with other chats";
                if (chimeSessionId > 0)
                {
                    errorMsg += $" - Agent is in session **{chimeSessionId}**";
                }
                await this.Inviter.SendMessage(errorMsg);
                this.Invitee.Release();

                // Only admins or managers of this queue are offered the /clearChatID reset card.
                if (this.Inviter.Agent != null && this.Inviter.IsManager())
                {
                    await this.SendResetInstructionCard();
                }
            }

            /// <summary>
            /// Each call flips the flag, so a dummy tracked session is created on every second
            /// invite. The next tracking check then fails.
            /// </summary>
            private void SimulateChatTrackingError()
            {
                if (ChimeSettings.Debug.LastInviteWasError)
                {
                    DummyBotSession.Create(this.Invitee.ConversationId, this.Invitee.ChannelAccount, this.Invitee.BotCredentials);
                }

                ChimeSettings.Debug.LastInviteWasError = !ChimeSettings.Debug.LastInviteWasError;
            }

            private async Task HandleNoBotCredentialsAvailable(List<int> activeSessionIds)
            {
                Log.Error($"Unable to obtain bot credentials to invite agent {this.Invitee.Upn} in session {this.SessionID} - {this.CorrelationID}");
                this.Listener?.PrintAllConnections();

                var errorMsg = $"Error inviting agent **{this.Invitee.Upn}** - Agent is busy with other chats";
                // Zero IDs adds nothing, one ID reads " - Session **12**", and several read " -
                // Sessions **12, 40**".
                if (activeSessionIds.Count == 1)
                {
                    errorMsg += $" - Session **{activeSessionIds.First()}**";
                }
                else if (activeSessionIds.Count > 1)
                {
                    errorMsg += " - Sessions **" + string.Join(", ", activeSessionIds) + "**";
                }
                await this.Inviter.SendMessage(errorMsg);
            }

            private async Task HandleAgentAlreadyInChat()
            {
                Log.Debug($"Session {this.SessionID} Agent {this.Invitee.Upn} is already invited to this chat session");
                await this.Inviter.SendMessage($"Agent **{this.Invitee.Upn}** is already invited to the chat.");
            }

            private async Task SendResetInstructionCard()
            {
                var cmdCard = new AdaptiveCard(ChimeSettings.Engine.AdaptiveCardVersion)
                {
                    Body =
                    {
                        new AdaptiveTextBlock
                        {
                            Text = "If this is not correct, you can reset the agent by sending the command below:",
                            Weight = AdaptiveTextWeight.Bolder,
                            Wrap = true,
                        },
                        new AdaptiveTextBlock { Text = $"/clearChatID {this.Invitee.ConversationId}", Wrap = true, FontType = AdaptiveFontType.Monospace },
                        new AdaptiveTextBlock
                        {
                            Text = "Then retry inviting the agent to the chat.",
                            Weight = AdaptiveTextWeight.Bolder,
                            Wrap = true,
                        },
                    },
                };

                await this.Inviter.SendMessage(cmdCard);
            }

            private void SendWebUIInvite()
            {
                try
                {
                    // The prompt lasts at least 20 seconds. An ExpertTimeOutSeconds of 5 gives 20,
                    // and 60 gives 60.
                    var expiration = DateTime.UtcNow.AddSeconds(Math.Max(20, this.Queue.Router.RoutingSettings.ExpertTimeOutSeconds));

                    // Only queue agents can get the web UI prompt. Others still receive the chat
                    // invite.
                    if (this.Invitee.Agent != null)
                    {
                        Log.Info($"Sending invite prompt to {this.Invitee.Upn} for session {this.SessionID}");

                        var allowDecline = this.Queue.Router.RoutingOptions.HasFlag(RoutingOptions.AllowDecline);
                        var autoConnect = this.Queue.Router.RoutingOptions.HasFlag(RoutingOptions.AutoConnect);
                        this.Queue.Router.OnAgentPrompted(new PromptAgentEventArgs(this.Session.QueueID, new[]
                        {
                            new PromptAgentSession(this.Invitee.Agent, this.Session, expiration, true, this.Queue.Routing.WebUIOnly, allowDecline, autoConnect)
                            {
                                ReplyConversationId = this.Invitee.ConversationId,
                                BotId = this.Invitee.BotCredentials?.MicrosoftAppId,
                                ServiceUrl = this.Queue.Routing.DefaultServiceUrl,
                            },
                        }));
                    }
                    else
                    {
                        Log.Warn($"User {this.Invitee.Upn} is not a Chime agent, cannot send Chime Web UI invitation");
                    }
                }
                catch (Exception ex)
                {
                    Log.Error($"Exception sending web UI invitation to {this.Invitee.Upn} for session {this.SessionID} - {this.CorrelationID}: {ex.Message}", ex);
                }
            }

            /// <summary>
            /// Returns null when the UPN can't be resolved.
            /// </summary>
            private async Task<TeamsChannelAccount> FindUser(CustomConnector connectorClient)
            {
                TeamsChannelAccount agentChannel = null;

                // In web UI only mode a queue expert is turned directly into an account. If none
                // exists, the Teams member lookup below runs instead.
                if (connectorClient.WebOnly)
                {
                    var expert = this.Queue.ExpertList["sip:" + this.Invitee.Upn];
                    if (expert != null)
                    {
                        return new TeamsChannelAccount(expert.Uri, expert.ExpertDN, expert.FirstName,
                            expert.LastName, expert.Email, expert.LoginName);
                    }
                }

                // A configured alert group channel is preferred. Otherwise the routing team's
                // primary channel is used.
                var alertGroupChannelId = ChimeSettings.Engine.AlertGroupChannelId ?? (await this.Queue.Routing.TeamsChannel.TeamPrimaryChannelTeamsId()); // the schema says this value should not be null

                IList<ChannelAccount> members = new List<ChannelAccount>();

                // Runs at most twice in the usual case. If listing members of the configured
                // channel fails, the loop switches to the team's primary channel and tries once
                // more. If the fallback fails too, it gives up with an empty member list.
                while (true)
                {
                    try
                    {
                        // GetMemberAsync calls bot framework which can have a lag between when a user is added to a channel
                        // workaround: query the member, if nothing then iterate over each and search
                        try
                        {
                            // Errors from the direct lookup are swallowed so the full member scan
                            // can still run.
                            agentChannel = await connectorClient.GetTeamMemberAsync(alertGroupChannelId, this.Invitee.Upn);
                        }
                        catch (Exception ex)
                        {
                            Log.Error($"Exception in {ex.TargetSite.Name}: {ex.Message}", ex);
                        }

                        if (agentChannel != null)
                        {
                            return agentChannel;
                        }
                        
                        members = await connectorClient.GetConversationMembersAsync(alertGroupChannelId);
                        break;
                    }
                    catch (ErrorResponseException e)
                    {
                        Log.Error($"Unable to retrieve members for Team {alertGroupChannelId}: {e.Message}", e);
                        if (alertGroupChannelId != ChimeSettings.Engine.AlertGroupChannelId)
                        {
                            break;
                        }

                        alertGroupChannelId = await this.Queue.Routing.TeamsChannel.TeamPrimaryChannelTeamsId();
                    }
                }

                var sb = new StringBuilder($"Team members for Team {alertGroupChannelId}\r\n");
                // The UPN is compared ignoring case. The log lists members only up to the match.
                foreach (var member in members.AsTeamsChannelAccounts())
                {
                    sb.AppendLine("\t" + member.UserPrincipalName);

                    if (string.Equals(member.UserPrincipalName, this.Invitee.Upn, StringComparison.OrdinalIgnoreCase))
                    {
                        agentChannel = member;
                        break;
                    }
                }

                Log.Debug(sb.ToString());

                return agentChannel;
            }

            /// <summary>
            /// Holds one invitation's state: the reserved credentials, the conversation and the
            /// pending agent bot session. The response event releases the waiting SendInvite.
            /// </summary>
            private class InviteeAgent
            {
                private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

                public string Upn { get; }

                public SipUri SipUri { get; }

                public IExpert Agent { get; set; }

                private AgentBotSession ChatSession { get; set; }
                public TeamsChannelAccount ChannelAccount { get; set; }

                public string ConversationId { get; set; }

                public MicrosoftAppCredentials BotCredentials { get; private set; }

                private int SessionId
                {
                    get { return this.Session.SessionID; }
                }

                private AsyncManualResetEvent ResponseReceived { get; } = new AsyncManualResetEvent();

                private TeamsQueueListener Listener { get; set; }
                private ISession Session { get; set; }
                private InviterAgent Inviter { get; set; }

                public InviteeAgent(string upn)
                {
                    this.Upn = upn;
                    // Uses the same "sip:" + UPN form as the AgentSessions keys, so the
                    // already-in-chat check compares like with like.
                    this.SipUri = new SipUri("sip:" + upn);
                }

                public List<int> ReserveBotCredentials(TeamsQueueListener listener, ISession session)
                {
                    this.Session = session;
                    this.Listener = listener;
                    var activeSessionIds = new List<int>();
                    if (this.Agent != null)
                    {
                        Log.Debug($"Found queue member agent {this.Agent.ExpertDN}({this.Agent.LoginName})");
                        // Queue agents get a per-agent, per-session alias. Non-members get the
                        // listener's shared bot credentials and an empty session list. With no
                        // listener the credentials stay null.
                        this.BotCredentials = listener?.GetAvailableAlias(this.Agent.ID, this.SessionId, out activeSessionIds);
                    }
                    else
                    {
                        Log.Warn($"Did not find agent in queue: {this.Upn}");
                        this.BotCredentials = listener?.GetBotCredentials();
                    }

                    return activeSessionIds;
                }

                public void Release()
                {
                    // Only queue agents reserved an alias, so only they release one.
                    // ReserveBotCredentials must run first to set Listener.
                    if (this.Agent != null)
                    {
                        this.Listener.ReleaseAlias(this.BotCredentials, this.Agent, this.SessionId);
                    }
                }

                /// <summary>
                /// A failed send is only logged. The agent is still added to the chat without
                /// waiting for a reply.
                /// </summary>
                public async Task SendAutoInvite(CustomConnector connector, InviterAgent inviter, Action sendWebUIInvite)
                {
                    this.Inviter = inviter;
                    var inviteMsg = this.CreateInviteMessage();

                    try
                    {
                        await connector.SendToConversationAsync((Activity)inviteMsg);
                    }
                    catch (Exception ex)
                    {
                        Log.Error($"Session {this.SessionId}: Error sending invite to {this.Upn}", ex);
                    }

                    // An AgentId of -1 marks an invitee who is not a queue member.
                    this.ChatSession = new AgentBotSession((Activity)inviteMsg, this.BotCredentials, this.Listener.Queue.Routing.WebUIOnly, this.SessionId, this.Agent?.ID ?? -1);
                    sendWebUIInvite();

                    var connection = this.Session.InboundConnection as TeamsInboundConnection;
                    if (connection != null)
                    {
                        this.ResponseReceived.Set();
                        Log.Info($"Session {this.SessionId}: Auto-Accept invite response from {this.Upn}");
                        await this.SendTextResource(TextResourceTypes.XferAccepted, new SystemVariables2(this.Session, this.GetSysVarExpert()));
                        await connection.AddAgentSession(this.SipUri, this.ChatSession, ExpertResponse.WebInviteAccepted);
                    }
                }

                /// <summary>
                /// Waits at least 20 seconds for a reply. On timeout the inviter is told, the
                /// decline is logged, the alias is released and the pending bot session is ended.
                /// </summary>
                public async Task SendInvite(CustomConnector connectorClient, InviterAgent inviter, Action sendWebUIInvite)
                {
                    this.Inviter = inviter;
                    var inviteMsg = this.CreateInviteMessage();

                    try
                    {
                        await connectorClient.SendToConversationAsync((Activity)inviteMsg);
                    }
                    catch (Exception ex)
                    {
                        Log.Error($"Session {this.SessionId}: Error sending invite to {this.Upn}", ex);
                    }

                    this.ChatSession = new AgentBotSession((Activity)inviteMsg, this.BotCredentials, this.Listener.Queue.Routing.WebUIOnly, this.SessionId, this.Agent?.ID ?? -1);
                    this.ChatSession.MessageReceived += this.InviteResponseReceived;
                    sendWebUIInvite();

                    var timeout = Task.Delay(TimeSpan.FromSeconds(Math.Max(20, this.Listener.Queue.Routing.ExpertTimeOutSeconds)));
                    var waitHandle = this.ResponseReceived.WaitAsync();

                    // done on the assumption that the queue settings at this level are consistent with the queue settings at the router level
                    if (await Task.WhenAny(timeout, waitHandle) == timeout)
                    {
                        Log.Warn($"Session {this.SessionId}: Timeout waiting for invite response from {this.Upn}");
                        await inviter.SendTextResource(TextResourceTypes.XferFailed, new SystemVariables2(this.Session, this.GetSysVarExpert()));

                        if (this.Agent != null)
                        {
                            this.Session.Logger.LogExpertDecline(this.Agent, ExpertResponse.WebInviteTimeout);
                            this.Release();
                        }
                        if (this.ChatSession != null)
                        {
                            await this.ChatSession.OnChatEnded(BotChatSessionEndedReason.AgentPromptIgnored);
                            this.ChatSession.MessageReceived -= this.InviteResponseReceived;
                        }
                    }
                }

                private SysVarExpert GetSysVarExpert()
                {
                    if (this.Agent != null)
                    {
                        return new SysVarExpert(this.Agent);
                    }

                    return new SysVarExpert
                    {
                        Email = ChannelAccount?.Email,
                        Uri = this.SipUri.ToString(),
                        ExpertDN = ChannelAccount?.Name,
                        FirstName = ChannelAccount?.GivenName,
                        LastName = ChannelAccount?.Surname,
                    };
                }

                /// <summary>
                /// Only the first reply counts, because the finally block unsubscribes. Any reply
                /// that isn't an accept counts as a decline. An accept while the session's
                /// connection isn't a Teams connection sets nothing, so the timeout path runs
                /// later.
                /// </summary>
                private async void InviteResponseReceived(object sender, BotChatMessage msg)
                {
                    if (this.ChatSession == null)
                    {
                        return;
                    }

                    try
                    {
                        if (IsAccept(msg.Text))
                        {
                            if (this.Session.InboundConnection is TeamsInboundConnection connection)
                            {
                                this.ResponseReceived.Set();
                                Log.Info($"Session {this.SessionId}: Accept invite response from {this.Upn}");
                                await this.SendTextResource(TextResourceTypes.XferAccepted, new SystemVariables2(this.Session, this.GetSysVarExpert()));
                                await connection.AddAgentSession(this.SipUri, this.ChatSession, ExpertResponse.WebInviteAccepted);
                            }

                            return;
                        }

                        this.ResponseReceived.Set();
                        Log.Warn($"Session {this.SessionId}: Decline invite response from {this.Upn}");
                        await this.Inviter.SendTextResource(TextResourceTypes.XferDeclined, new SystemVariables2(this.Session, this.GetSysVarExpert()));
                        if (this.Agent != null)
                        {
                            this.Session.Logger.LogExpertDecline(this.Agent, ExpertResponse.WebInviteDeclined);
                            this.Release();
                        }

                        if (this.ChatSession != null)
                        {
                            await this.ChatSession.OnChatEnded(BotChatSessionEndedReason.AgentPromptIgnored);
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Error($"Session {this.SessionId}: Exception in {ex.TargetSite.Name}: {ex.Message}", ex);
                    }
                    finally
                    {
                        if (this.ChatSession != null)
                        {
                            this.ChatSession.MessageReceived -= this.InviteResponseReceived;
                        }
                    }
                }

                private IMessageActivity CreateInviteMessage()
                {
                    var reply = Activity.CreateMessageActivity();
                    reply.From = this.BotCredentials.GetBotChannelAccount();
                    reply.Recipient = this.ChannelAccount;
                    reply.Conversation = new ConversationAccount { Id = this.ConversationId };
                    reply.ServiceUrl = this.Listener.Queue.Routing.DefaultServiceUrl;
                    // "ChimeHttp" is used in web UI only mode and "msteams" otherwise.
                    reply.ChannelId = this.Listener.Queue.Routing.WebUIOnly ? "ChimeHttp" : "msteams";
                    reply.ChannelData = new ChimeContextData(this.Session, this.SipUri);

                    var inviteResource = this.Listener.Queue.QueueTextResourceTemplater.GenerateTextResource(TextResourceTypes.WebInviteToChatText, new SystemVariables2(this.Session, this.Inviter.Agent));
                    // A blank invite resource falls back to built-in yes/no text.
                    if (inviteResource.IsBlank)
                    {
                        inviteResource.Text = $"You have been invited to chat by {this.Inviter.Agent?.ExpertDN}. Reply with yes to accept or no to decline.";
                        inviteResource.ContentType = "text/plain";
                    }

                    TeamsMessageUtilities.AddResourceToMessage(inviteResource, reply);
                    return reply;
                }

                /// <summary>
                /// The whole text must match, ignoring case, with no trimming. "yes please" counts
                /// as a decline.
                /// </summary>
                private static bool IsAccept(string msgText)
                {
                    return msgText.Equals("/accept", StringComparison.OrdinalIgnoreCase)
                           || msgText.Equals("y", StringComparison.OrdinalIgnoreCase)
                           || msgText.Equals("yes", StringComparison.OrdinalIgnoreCase);
                }

                /// <summary>
                /// Plain text and adaptive card resources are sent. Other content types are logged
                /// and dropped, and errors are logged rather than thrown.
                /// </summary>
                private async Task SendTextResource(TextResourceTypes textResourceType, SystemVariables2 sysTextVariables)
                {
                    try
                    {
                        var resource = this.Session.IMQueue.QueueTextResourceTemplater.GenerateTextResource(textResourceType, sysTextVariables);
                        if (resource.ContentType == "text/plain")
                        {
                            await this.SendMessage(resource.Text);
                        }
                        else if (resource.ContentType == "application/vnd.microsoft.card.adaptive")
                        {
                            var parser = AdaptiveCard.FromJson(resource.Text);

                            if (parser.Warnings.Any())
                            {
                                Log.Warn(parser.Warnings.Aggregate(string.Empty, (s, warning) => $"{s}{warning.Code}: {warning.Message}\r\n"));
                            }

                            await this.SendMessage(parser.Card);
                        }
                        else
                        {
                            Log.Warn($"Unsupported content type of text resource {textResourceType}: {resource.ContentType}");
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Error($"Exception in {ex.TargetSite.Name}: {ex.Message}", ex);
                    }
                }

                /// <summary>
                /// Does nothing until ChatSession exists, so resources sent earlier are dropped.
                /// </summary>
                private async Task SendMessage(string msg)
                {
                    if (this.ChatSession != null)
                    {
                        await this.ChatSession.SendMessageToUser(msg, chimeContext: new ChimeContextData(this.Session, this.SipUri));
                    }
                }

                private async Task SendMessage(AdaptiveCard card)
                {
                    if (this.ChatSession != null)
                    {
                        await this.ChatSession.SendMessageToUser(string.Empty, new ChimeAttachmentData(new[] { card.ToAttachment() }), new ChimeContextData(this.Session, this.SipUri));
                    }
                }
            }

            private class InviterAgent
            {
                private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

                public SipUri SipUri { get; }

                public IExpert Agent { get; }

                private AgentBotSession ChatSession { get; }

                private ISession Session { get; }

                public InviterAgent(SipUri sipUri, AgentBotSession chatSession, IExpert agent, ISession session)
                {
                    this.Agent = agent;
                    this.ChatSession = chatSession;
                    this.SipUri = sipUri;
                    this.Session = session;
                }

                public async Task SendMessage(string msg)
                {
                    await this.ChatSession.SendMessageToUser(msg, chimeContext: new ChimeContextData(this.Session, this.SipUri));
                }

                public async Task SendMessage(AdaptiveCard card)
                {
                    await this.ChatSession.SendMessageToUser(string.Empty, new ChimeAttachmentData(new[] { card.ToAttachment() }), new ChimeContextData(this.Session, this.SipUri));
                }

                public async Task SendTextResource(TextResourceTypes textResourceType, SystemVariables2 sysTextVariables)
                {
                    try
                    {
                        var resource = this.Session.IMQueue.QueueTextResourceTemplater.GenerateTextResource(textResourceType, sysTextVariables);
                        if (resource.ContentType == "text/plain")
                        {
                            await this.SendMessage(resource.Text);
                        }
                        else if (resource.ContentType == "application/vnd.microsoft.card.adaptive")
                        {
                            var parser = AdaptiveCard.FromJson(resource.Text);

                            if (parser.Warnings.Any())
                            {
                                Log.Warn(parser.Warnings.Aggregate(string.Empty, (s, warning) => $"{s}{warning.Code}: {warning.Message}\r\n"));
                            }

                            await this.SendMessage(parser.Card);
                        }
                        else
                        {
                            Log.Warn($"Unsupported content type of text resource {textResourceType}: {resource.ContentType}");
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Error($"Exception in {ex.TargetSite.Name}: {ex.Message}", ex);
                    }
                }

                /// <summary>
                /// True for admins and for managers of this session's queue. False when the inviter
                /// isn't a queue agent.
                /// </summary>
                public bool IsManager()
                {
                    if (this.Agent == null)
                    {
                        return false;
                    }

                    var details = ExpertData.Instance.GetExpertMembershipsLoginName(this.Agent.LoginName);

                    return details.IsAdmin || details.ManagerOfQueues.Contains(this.Session.QueueID);
                }
            }
        }

        private class AgentInviteSearchCommand : AgentCommand
        {
            private string SearchFragment { get; }

            public AgentInviteSearchCommand(string text) : base(text)
            {
                this.SearchFragment = this.CommandText.Replace("/inviteSearchFragment", string.Empty).Trim();
            }

            public override async Task Handle(TeamsInboundConnection connection, SipUri agentUri, AgentBotSession agentSession)
            {
                // Only the first five directory matches are shown.
                var results = (await ADHelper.Get().SearchUsers(this.SearchFragment)).Take(5).ToList();

                if (agentSession == null)
                {
                    return;
                }

                var card = new AdaptiveCard(ChimeSettings.Engine.AdaptiveCardVersion);

                if (results.Count == 0)
                {
                    card.Body.Add(new AdaptiveTextBlock($"No agents found matching \"{this.SearchFragment}\"") { Color = AdaptiveTextColor.Attention });
                }
                else
                {
                    card.Body.Add(new AdaptiveTextBlock("Click an agent to invite them to the chat"));

                    foreach (var adResult in results)
                    {
                        // People who aren't queue members show as Unknown presence.
                        var resultPresence = connection.Queue.ExpertList.GetByLoginName(adResult.SAMAccountName)?.PresenceState ?? PresenceAvailability.Unknown;

                        // Tapping a row submits "/selectAgent <account name>", which
                        // AgentInviteCommand parses.
                        card.Body.Add(new AdaptiveColumnSet
                        {
                            Columns = new List<AdaptiveColumn>
                            {
                                new AdaptiveColumn
                                {
                                    Width = "auto",
                                    Items = new List<AdaptiveElement>
                                    {
                                        new AdaptiveImage($"https://{ChimeSettings.WebServer.GetFQDN()}/Chime/Utility/GetSeekerPhoto?seekerEmail={adResult.Email}")
                                        {
                                            Style = AdaptiveImageStyle.Person,
                                            Size = AdaptiveImageSize.Small,
                                            AltText = adResult.DisplayName,
                                        },
                                    },
                                },
                                new AdaptiveColumn
                                {
                                    VerticalContentAlignment = AdaptiveVerticalContentAlignment.Center,
                                    Items = new List<AdaptiveElement>
                                    {
                                        new AdaptiveTextBlock(adResult.DisplayName),
                                        new AdaptiveTextBlock(resultPresence.PrettyPrint())
                                        {
                                            Color = resultPresence.MapToAdaptiveCardColor(),
                                        },
                                    },
                                },
                            },
                            SelectAction = new AdaptiveSubmitAction
                            {
                                DataJson = $"{{\"selectAgent\":\"/selectAgent {adResult.SAMAccountName}\"}}",
                            },
                        });
                    }
                }

                card.Body.Add(new AdaptiveTextBlock("Search for an agent to invite to the chat:"));
                // The input ID equals the search command prefix that
                // AgentInviteSearchCommand.Parse checks for.
                card.Body.Add(new AdaptiveTextInput { Id = "/inviteSearchFragment" });
                card.Actions.Add(new AdaptiveSubmitAction { Title = "Search" });

                var msg = card.ToAttachment();
                await agentSession.SendMessageToUser(string.Empty, new ChimeAttachmentData(new[] { msg }), new ChimeContextData(connection.Session, agentUri));
            }

            public static bool Parse(string text)
            {
                return text.StartsWith("/inviteSearchFragment", StringComparison.OrdinalIgnoreCase);
            }
        }

        private class AgentEndChatCommand : AgentCommand
        {
            /// <summary>
            /// Compared against the whole trimmed text, so "end" alone matches but "the end" does
            /// not.
            /// </summary>
            private static readonly string[] Keywords = new[] { "/end", @"\end", "end", "end chat" };

            public AgentEndChatCommand(string text)
                : base(text)
            {
            }

            /// <summary>
            /// Failures sending the end-chat notice are logged, and the agent is removed
            /// regardless.
            /// </summary>
            public override async Task Handle(TeamsInboundConnection connection, SipUri agentUri, AgentBotSession agentSession)
            {
                try
                {
                    var expert = connection.Session.SessionExperts.GetExpert(agentUri);
                    var vars = new SystemVariables2(connection.Session, expert);
                    var endChatText = connection.Session.IMQueue.QueueTextResourceTemplater.GenerateTextResource(TextResourceTypes.AgentEndChatText, vars);
                    if (endChatText.ContentType == "text/plain")
                    {
                        // With no configured end-chat resource, a default sentence is used.
                        if (!connection.Session.IMQueue.QueueTextResourceTemplater.HasTextResource(TextResourceTypes.AgentEndChatText))
                        {
                            endChatText.Text = "You have left the chat";
                        }

                        await agentSession.SendMessageToUser(endChatText.Text, chimeContext: new ChimeContextData(connection.Session, agentUri));
                    }
                    else if (endChatText.ContentType == "application/vnd.microsoft.card.adaptive")
                    {
                        var parser = AdaptiveCard.FromJson(endChatText.Text);

                        if (parser.Warnings.Any())
                        {
                            Log.Warn(parser.Warnings.Aggregate(string.Empty, (s, warning) => $"{s}{warning.Code}: {warning.Message}\r\n"));
                        }

                        await agentSession.SendMessageToUser(string.Empty, new ChimeAttachmentData(new[] { parser.Card.ToAttachment() }), new ChimeContextData(connection.Session, agentUri));

                    }
                    else
                    {
                        Log.Warn($"Unsupported content type of text resource {TextResourceTypes.AgentEndChatText}: {endChatText.ContentType}");
                    }
                }
                catch (Exception e)
                {
                    Log.Error($"Exception in {e.TargetSite.Name}: {e.Message}", e);
                }

                await connection.RemoveAgent(agentUri, agentSession, true);
            }

            public static bool Parse(string text)
            {
                return AgentEndChatCommand.Keywords.Any(kw => string.Equals(text, kw, StringComparison.OrdinalIgnoreCase));
            }
        }

        private class AgentHelpCommand : AgentCommand
        {
            private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

            public AgentHelpCommand(string text)
                : base(text)
            {
            }

            public override async Task Handle(TeamsInboundConnection connection, SipUri agentUri, AgentBotSession agentSession)
            {
                if (agentSession == null)
                {
                    return;
                }

                try
                {
                    var helpResource = connection.Queue.QueueTextResourceTemplater.GenerateTextResource(TextResourceTypes.AgentHelpText, new SystemVariables2(connection.Session));
                    // A blank help resource sends nothing.
                    if (helpResource.IsBlank)
                    {
                        return;
                    }

                    // if processing /help from an agent then sends to the agent
                    var renderedMsg = new RenderedTextResource(helpResource, connection.Session.SessionID);
                    await agentSession.SendMessageToUser(renderedMsg.Text, new ChimeAttachmentData(renderedMsg.Attachments), new ChimeContextData(connection.Session, agentUri));
                }
                catch (Exception e)
                {
                    AgentHelpCommand.Log.Error($"Session {connection.Session.SessionID}: Exception in " + e.TargetSite.Name, e);
                }
            }

            public static bool Parse(string text)
            {
                return string.Equals(text, "/help", StringComparison.OrdinalIgnoreCase);
            }
        }

        private class AgentInvitePickerCommand : AgentCommand
        {
            public AgentInvitePickerCommand(string text)
                : base(text)
            {
            }

            public override async Task Handle(TeamsInboundConnection connection, SipUri agentUri, AgentBotSession agentSession)
            {
                if (agentSession == null)
                {
                    return;
                }

                var card = new AdaptiveCard(ChimeSettings.Engine.AdaptiveCardVersion)
                {
                    Body =
                    {
                        new AdaptiveTextBlock("Search for an agent to invite to the chat:"),
                        new AdaptiveTextInput { Id = "/inviteSearchFragment" },
                    },
                    Actions =
                    {
                        new AdaptiveSubmitAction { Title = "Search" },
                    },
                };

                var msg = card.ToAttachment();
                await agentSession.SendMessageToUser(string.Empty, new ChimeAttachmentData(new[] { msg }), new ChimeContextData(connection.Session, agentUri));
            }

            public static bool Parse(string text)
            {
                return string.Equals(text, "/invite", StringComparison.OrdinalIgnoreCase);
            }
        }

        private class AgentOpenContextWindowCommand : AgentCommand
        {
            public static bool Parse(string text)
            {
                // Case-sensitive prefixes, so "/TOOLS" is passed through as chat.
                return text.StartsWith("/tools") || text.StartsWith("/context");
            }

            public AgentOpenContextWindowCommand(string commandText)
                : base(commandText)
            {
            }

            public override async Task Handle(TeamsInboundConnection connection, SipUri agentUri, AgentBotSession agentSession)
            {
                try
                {
                    var vars = new SystemVariables2(connection.Session);
                    var message = $"[Session Context Window Tools](https://{ChimeSettings.WebServer.GetFQDN()}/Chime/#!/session/cwe/{connection.Session.SessionGuid})";

                    await agentSession.SendMessageToUser(message, chimeContext: new ChimeContextData(connection.Session, agentUri));
                }
                catch (Exception e)
                {
                    Log.Error($"Exception in {e.TargetSite.Name}: {e.Message}", e);
                }
            }
        }

        private class AgentSendStandardReplyCommand : AgentCommand
        {
            private int ReplyId { get; }

            public AgentSendStandardReplyCommand(string text)
                : base(text)
            {
                // Parse uses the same Replace, so int.Parse succeeds for any text Parse accepted.
                // "/sr 42" gives 42, while "/SR 42" passes the prefix test but fails TryParse.
                this.ReplyId = int.Parse(this.CommandText.Replace("/sr ", string.Empty));
            }

            public override async Task Handle(TeamsInboundConnection connection, SipUri agentUri, AgentBotSession agentSession)
            {
                await connection.Session.SendStandardReply(this.ReplyId);
            }

            public static bool Parse(string text)
            {
                return text.StartsWith("/sr ", StringComparison.OrdinalIgnoreCase) && int.TryParse(text.Replace("/sr ", string.Empty), out _);
            }
        }

        private class AgentStandardReplyPickerCommand : AgentCommand
        {
            public AgentStandardReplyPickerCommand(string text)
                : base(text)
            {
            }

            public override async Task Handle(TeamsInboundConnection connection, SipUri agentUri, AgentBotSession agentSession)
            {
                if (agentSession == null)
                {
                    return;
                }

                // Lists the queue's standard replies. Each row submits "/sr <id>", which
                // AgentSendStandardReplyCommand handles.
                var replies = QueueData.Instance.GetStandardRepliesForQueue(connection.Queue.ID);
                var card = new AdaptiveCard(ChimeSettings.Engine.AdaptiveCardVersion);
                card.Body.Add(new AdaptiveTextBlock("Standard Replies Available")
                {
                    Weight = AdaptiveTextWeight.Bolder,
                });

                card.Body.Add(new AdaptiveColumnSet
                {
                    Columns =
                    {
                        new AdaptiveColumn
                        {
                            Items =
                            {
                                new AdaptiveTextBlock("Name") { Weight = AdaptiveTextWeight.Bolder }
                            },
                        },
                        new AdaptiveColumn
                        {
                            Items =
                            {
                                new AdaptiveTextBlock("Type") { Weight = AdaptiveTextWeight.Bolder }
                            }
                        }
                    },
                    Separator = true,
                });

                foreach (var reply in replies)
                {
                    var colSet = new AdaptiveColumnSet
                    {
                        Columns =
                        {
                            new AdaptiveColumn
                            {
                                Items =
                                {
                                    new AdaptiveTextBlock(reply.name)
                                    {
                                        Wrap = true
                                    }
                                }
                            },
                            new AdaptiveColumn
                            {
                                Items =
                                {
                                    new AdaptiveTextBlock(reply.typeDesc)
                                }
                            }
                        },
                        SelectAction = new AdaptiveSubmitAction
                        {
                            DataJson = "{\"standardReply\":\"/sr " + reply.id + "\"}",
                        },
                    };

                    card.Body.Add(colSet);
                }

                var msg = card.ToAttachment();
                await agentSession.SendMessageToUser(string.Empty, new ChimeAttachmentData(new[] { msg }), new ChimeContextData(connection.Session, agentUri));
            }

            public static bool Parse(string text)
            {
                return string.Equals(text, "/sr", StringComparison.OrdinalIgnoreCase);
            }
        }

        private class ManagerClearChatIdCommand : AgentCommand
        {
            private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

            private string ChatIdToClear { get; set; }

            public ManagerClearChatIdCommand(string commandText)
                : base(commandText)
            {
                // Empty when nothing follows the prefix.
                this.ChatIdToClear = this.CommandText.Replace("/clearChatID", string.Empty).Trim();
            }

            public override async Task Handle(TeamsInboundConnection connection, SipUri agentUri, AgentBotSession agentSession)
            {
                try
                {
                    Log.Warn($"Manager/Admin {agentUri} clearing BotChatSession with ChatID {this.ChatIdToClear} from BotSessionCache");

                    // Removing the cached session lets the next invite pass the IsTracking check.
                    BotSessionCache.Instance.Remove(new ChatID(this.ChatIdToClear), BotChatSessionEndedReason.AgentRemoved);
                    var card = new AdaptiveCard(ChimeSettings.Engine.AdaptiveCardVersion);
                    card.Body.Add(new AdaptiveTextBlock("Cleared all chat connections with Bot Framework Conversation ID") { Wrap = true });
                    card.Body.Add(new AdaptiveTextBlock(this.ChatIdToClear) { Wrap = true, FontType = AdaptiveFontType.Monospace });
                    card.Body.Add(new AdaptiveTextBlock("Please try again to invite the agent") { Wrap = true, Weight = AdaptiveTextWeight.Bolder });
                    var attachment = card.ToAttachment();

                    await agentSession.SendMessageToUser(string.Empty, new ChimeAttachmentData(new[] { attachment }), new ChimeContextData(connection.Session, agentUri));
                }
                catch (Exception e)
                {
                    Log.Error($"Exception in {e.TargetSite.Name}: {e.Message}", e);
                }
            }

            public static bool Parse(string text)
            {
                return text.StartsWith("/clearChatID", StringComparison.OrdinalIgnoreCase);
            }
        }

        private static class SeekerCommands
        {
            /// <summary>
            /// End is tested before help. Unmatched text returns null and is forwarded as chat.
            /// </summary>
            public static ISeekerCommand Parse(string cmdText, SessionState currentSessionState)
            {
                var command = cmdText?.Trim() ?? string.Empty;

                if (SeekerEndChatCommand.Parse(command, currentSessionState))
                {
                    return new SeekerEndChatCommand();
                }

                if (SeekerHelpCommand.Parse(command, currentSessionState))
                {
                    return new SeekerHelpCommand();
                }

                return null;
            }
        }

        private class SeekerEndChatCommand : ISeekerCommand
        {
            private static readonly string[] Keywords = new[] { "/end", @"\end", "end", "end chat" };

            public Task Handle(TeamsInboundConnection connection)
            {
                connection.OnConnectionTerminated(true);
                return Task.CompletedTask;
            }

            /// <summary>
            /// The session state is ignored, so the end keywords work in every state.
            /// </summary>
            public static bool Parse(string text, SessionState currentSessionState)
            {
                return SeekerEndChatCommand.Keywords.Any(kw => string.Equals(text, kw, StringComparison.OrdinalIgnoreCase));
            }
        }

        private class SeekerHelpCommand : ISeekerCommand
        {
            private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

            public static bool Parse(string text, SessionState currentSessionState)
            {
                if (string.Equals(text, "/help", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

                bool isHelpTrigger = string.Equals(text, "help", StringComparison.OrdinalIgnoreCase);
                // Plain "help" is ignored while Notifying. "/help" always matches.
                if (currentSessionState != SessionState.Notifying && isHelpTrigger)
                {
                    return true;
                }

                return false;
            }

            public async Task Handle(TeamsInboundConnection connection)
            {
                try
                {
                    var helpResource = new RenderedTextResource(connection.Queue.QueueTextResourceTemplater.GenerateTextResource(TextResourceTypes.HelpText, new SystemVariables2(connection.Session)), connection.Session.SessionID);
                    await connection.SeekerSession.SendMessageToUser(helpResource.Text, new ChimeAttachmentData(helpResource.Attachments), new ChimeContextData(connection.Session, connection.Seeker.InternalSipUri));
                }
                catch (Exception e)
                {
                    SeekerHelpCommand.Log.Error($"Session {connection.Session.SessionID}: Exception in " + e.TargetSite.Name, e);
                }
            }
        }
    }
}
