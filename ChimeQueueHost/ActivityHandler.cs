using Chime;
using Chime.Enums;
using DataLayer;
using DataLayer.DTOs;
using DataLayer.DTOs.Alert;
using DataLayer.DTOs.Queue;
using log4net;
using Microsoft.Bot.Connector.Authentication;
using Microsoft.Bot.Schema;
using Newtonsoft.Json;
using QueueBot;
using QueueBot.Base;
using QueueBot.Interfaces;
using QueueBot.Teams;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace LyncOnlineQueue
{
    /// <summary>
    /// Queues incoming Bot Framework activities and handles them one at a time, in arrival order,
    /// on a dedicated thread.
    /// </summary>
    internal class ActivityHandler
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private IIMQueue Queue { get; }
        private readonly BlockingCollection<Activity> _activityQueue = new BlockingCollection<Activity>();
        private Thread _processingThread;

        /// <summary>
        /// Replaced as a whole on reload and never modified in place, so a reader holding the old
        /// list sees a consistent snapshot.
        /// </summary>
        private List<QueueLoginCredentials> _cachedBotCredentials = new List<QueueLoginCredentials>();
        private DateTime _credentialsCachedAtUTC;
        private static readonly TimeSpan MinimumTimeBetweenReloads = TimeSpan.FromMinutes(5);

        public ActivityHandler(IIMQueue queue)
        {
            Queue = queue;
            // The thread starts before the credentials load. Until then, GetCredentials sees an
            // empty list and falls back to the listener or a reload.
            StartProcessingThread();
            LoadBotCredentialsFromDB();
        }

        private void StartProcessingThread()
        {
            _processingThread = new Thread(ProcessActivities)
            {
                Name = "Bot Framework Activity Dispatch Thread"
            };
            _processingThread.Start();
        }

        private void LoadBotCredentialsFromDB()
        {
            try
            {
                Log.Debug("Loading queue bot credentials");
                _cachedBotCredentials = QueueData.Instance.GetQueueIds(QueueFilter.AllIds)
                                                .SelectMany(id => { return AlertData.Instance.GetAliasesFor(id).Append(AlertData.Instance.GetLoginCredentialsForQueue(id)); })
                                                .ToList();
                // Set only on success. After a failed load the old list stays, and the next reload
                // is not delayed.
                _credentialsCachedAtUTC = DateTime.UtcNow;
            }
            catch (Exception x)
            {
                Log.Error("Exception in " + x.TargetSite.Name + ": " + x.Message, x);
            }
        }

        public void EnqueueActivity(Activity activity)
        {
            try
            {
                // Added before the liveness check so a restarted thread picks up this activity
                // too.
                _activityQueue.Add(activity);
                if (!_processingThread.IsAlive)
                {
                    Log.Warn("EnqueueActivity(): _processingThread thread is stopped, restarting thread");
                    StartProcessingThread();
                }
            }
            catch (Exception x)
            {
                Log.Error("Exception in " + x.TargetSite.Name + ": " + x.Message, x);
            }

        }

        private void ProcessActivities()
        {
            while (true)
            {
                try
                {
                    // Blocks while the queue is empty.
                    Activity activity = _activityQueue.Take();

                    // Card submit values are turned into Text first, so HandleMessage sees them as
                    // typed input.
                    if (activity.Value != null)
                    {
                        HandleValues(activity);
                    }

                    switch (activity.Type)
                    {
                        case ActivityTypes.ConversationUpdate:
                            // Waiting synchronously keeps activities strictly sequential. An
                            // exception from one activity is logged, and the loop continues with
                            // the next.
                            HandleConversationUpdate(activity).GetAwaiter().GetResult();
                            break;
                        case ActivityTypes.Message:
                            HandleMessage(activity).GetAwaiter().GetResult();
                            break;
                    }
                }
                catch (Exception x)
                {
                    Log.Error("Exception in " + x.TargetSite.Name + ": " + x.Message, x);
                }
            }
        }

        private async Task HandleConversationUpdate(Activity activity)
        {
            if (activity.ChannelId != "msteams")
            {
                return;
            }

            // Reacts only when this queue's own bot (id "28:" plus the queue URI) is among the
            // added members; other members joining are ignored.
            ChannelAccount botChannel = activity.MembersAdded?.FirstOrDefault(m => m.Id == "28:" + Queue.QueueUri);
            if (botChannel == null)
            {
                return;
            }

            if (activity.Conversation.IsGroup.GetValueOrDefault())
            {
                Log.Debug($"Bot {activity.Recipient.Name} added to channel");
            }
            else
            {
                Log.Debug($"Bot {activity.Recipient.Name} added for user");
            }

            var textResourceTemplate = Queue.QueueTextResourceTemplater.GenerateTextResource(TextResourceTypes.AddedToTeams, new SystemVariables2(Queue, activity));
            // A blank template means no greeting is configured, so nothing is sent.
            if (textResourceTemplate.IsBlank)
            {
                return;
            }

            RenderedTextResource textResource = new RenderedTextResource(textResourceTemplate, -1);

            MicrosoftAppCredentials.TrustServiceUrl(activity.ServiceUrl, DateTime.MaxValue);
            MicrosoftAppCredentials credentials = Queue.QueueListener.GetBotCredentials(null);
            using (CustomConnector connector = new CustomConnector(new Uri(activity.ServiceUrl), credentials))
            {
                Activity reply = activity.CreateReply(textResource.Text);
                if (textResource.Attachments != null)
                {
                    reply.AttachmentLayout = AttachmentLayoutTypes.List;
                    reply.Attachments = textResource.Attachments;
                }
                await connector.SendToConversationAsync(reply);
            }
        }

        private async Task HandleMessage(Activity activity)
        {
            try
            {
                ChatID chatID = new ChatID(activity.Conversation.Id);
                bool isNewSession = false;
                BotChatSession session;
                // Session lookup order: an active cached session first. Otherwise, agent context
                // in the channel data attaches an agent to an existing Chime session. Failing
                // both, a new user session is created.
                if (BotSessionCache.Instance.TryGet(chatID, out session))
                {
                    Log.Debug($"Message on active session {chatID}");
                }
                else
                {
                    AgentMessageContextData agentMessageContextData = AgentMessageContextData.FromChannelData(activity);
                    if (agentMessageContextData != null)
                    {
                        // Agent messages never start a new call, so OnCallReceived is never
                        // reached for them.
                        isNewSession = false;
                        int sessionID = agentMessageContextData.SessionID;

                        ISession chimeSession = Queue.SessionList.GetSession(sessionID);
                        if (chimeSession == null)
                        {
                            // Only messages that are not invite responses log an error here;
                            // either way the message is dropped.
                            if (!agentMessageContextData.IsInviteResponse)
                                Log.Error(string.Format("No session found with SessionID {0}\r\n{1}", sessionID, activity));
                            return;
                        }
                        else if (chimeSession.InboundConnection is TeamsInboundConnection inboundConnection)
                        {
                            AgentBotSession agentSession;
                            if (inboundConnection.TryGetAgentSession(agentMessageContextData.AgentUri, out agentSession))
                            {
                                Log.Debug(string.Format("Adding agent ({0}) message to existing chat session {1}", agentMessageContextData.AgentUri, agentMessageContextData.SessionID));
                            }
                            else
                            {
                                Log.Debug(string.Format("New chat session {0} for agent {1} in session with ID {2}", chatID, agentMessageContextData.AgentUri, agentMessageContextData.SessionID));
                                agentSession = new AgentBotSession(activity, GetCredentials(activity.Recipient), true, agentMessageContextData.SessionID, agentMessageContextData.AgentID);
                                await inboundConnection.AddAgentSession(agentMessageContextData.AgentUri, agentSession, ExpertResponse.Accepted);
                            }

                            session = agentSession;
                        }
                        else
                        {
                            Log.Error(string.Format("chimeSession.InboundConnection is not TeamsInboundConnection, it should be: actual type: {0}",
                                                     chimeSession.InboundConnection.GetType()));
                            return;

                        }
                    }
                    else
                    {
                        Log.Debug($"New chat session {chatID}");
                        session = BotChatSession.CreateFromIncomingActivity(activity, GetCredentials(activity.Recipient), false, out isNewSession);
                    }
                }
                session.AddMessage(activity);

                // In a channel the chat always ends after this message. A mention gets the
                // configured reply; otherwise the first message is handed to the agent response
                // queue.
                if (activity.Conversation.ConversationType == "channel")
                {
                    if (activity.HasMentions())
                    {
                        await SendAtMentionResponse(activity, session);
                        await session.OnChatEnded(BotChatSessionEndedReason.InitiatingChatWithBotInChannel);
                    }
                    else
                    {
                        MicrosoftAppCredentials.TrustServiceUrl(activity.ServiceUrl, DateTime.MaxValue);
                        using (CustomConnector connector = new CustomConnector(new Uri(activity.ServiceUrl), GetTeamsQueueListener().GetBotCredentials(activity.Recipient)))
                        {
                            await AgentResponseQueue.Instance.EnqueueResponse(connector, Queue.ExpertList, session.FirstMessage());
                            await session.OnChatEnded(BotChatSessionEndedReason.MovedToAgent);
                        }
                    }
                }
                else if (activity.Conversation.ConversationType == "groupChat" && activity.HasMentions())
                {
                    await SendAtMentionResponse(activity, session);
                    await session.OnChatEnded(BotChatSessionEndedReason.InitiatingChatWithBotInChannel);
                }
                else if (isNewSession)
                {
                    await (GetTeamsQueueListener()).OnCallReceived(session);
                }
            }
            catch (Exception x)
            {
                Log.Error("Exception in " + x.TargetSite.Name, x);
                // The exception text is sent back to the conversation as a reply.
                Activity reply = activity.CreateReply(x.Message);
                await SendErrorResponse(reply);
            }
        }

        private async Task SendAtMentionResponse(Activity activity, BotChatSession session)
        {
            Log.Debug("Bot mentioned");
            var textResourceTemplate = Queue.QueueTextResourceTemplater.GenerateTextResource(TextResourceTypes.MemberMentionedBotInTeam, new SystemVariables2(Queue, activity));
            if (textResourceTemplate.IsBlank)
            {
                return;
            }

            RenderedTextResource textResource = new RenderedTextResource(textResourceTemplate, -1);

            await session.SendMessageToUser(textResource.Text, new ChimeAttachmentData(textResource.Attachments));
        }

        private TeamsQueueListener GetTeamsQueueListener()
        {
            return (TeamsQueueListener)Queue.QueueListener;
        }

        private static void HandleValues(Activity activity)
        {
            try
            {
                // Applies only when Text is empty. Value must be a flat JSON object of strings;
                // otherwise deserialization throws, the error is logged and Text stays empty.
                if (string.IsNullOrEmpty(activity.Text))
                {
                    Dictionary<string, string> dict = JsonConvert.DeserializeObject<Dictionary<string, string>>(activity.Value.ToString());

                    // Picks one entry: the only entry, else the only non-empty one, else the first
                    // key other than SessionId. For example, {"a":"","b":"x"} gives "x", and
                    // {"SessionId":"5","a":"x"} gives "x".
                    if (dict.Count == 1)
                    {
                        KeyValuePair<string, string> kv = dict.FirstOrDefault();
                        SetTextFromData(activity, kv);
                    }
                    else if (dict.Count(d => !string.IsNullOrEmpty(d.Value)) == 1)
                    {
                        KeyValuePair<string, string> kv = dict.FirstOrDefault(d => !string.IsNullOrEmpty(d.Value));
                        SetTextFromData(activity, kv);
                    }
                    else if (dict.ContainsKey("SessionId") && dict.Count > 1)
                    {
                        KeyValuePair<string, string> kv = dict.FirstOrDefault(d => d.Key != "SessionId");
                        SetTextFromData(activity, kv);
                    }
                }
            }
            catch (Exception x)
            {
                Log.Error("Exception in " + x.TargetSite.Name, x);
            }
        }

        private static void SetTextFromData(Activity activity, KeyValuePair<string, string> data)
        {
            // Keys starting with "/" are commands, so {"/queue":"sales"} becomes "/queue sales".
            // Other keys contribute only their value.
            if (data.Key.StartsWith("/"))
            {
                activity.Text = data.Key + " " + data.Value;
            }
            else
            {
                activity.Text = data.Value;
            }
        }

        /// <summary>
        /// Ids starting with "28:" are Teams bot ids matched against BotId, so "28:abc" looks up
        /// "abc". Other ids are matched against Username using the part before '@'. If neither
        /// matches, this falls back to the listener. If that also fails, it reloads once from the
        /// database and retries, at most every 5 minutes. Returns null when nothing matches.
        /// </summary>
        private MicrosoftAppCredentials GetCredentials(ChannelAccount botChannel)
        {
            bool reloadedCredentials = false;
            while (true)
            {
                List<QueueLoginCredentials> botCredentials = _cachedBotCredentials;
                if (botChannel.Id?.StartsWith("28:") ?? false)
                {
                    string botId = botChannel.Id?.Replace("28:", string.Empty);
                    QueueLoginCredentials credentials = botCredentials.FirstOrDefault(c => c.BotId == botId); 
                    if (credentials != null)
                    {
                        return new MicrosoftAppCredentials(credentials.BotId, credentials.ClearPassword);
                    }
                }
                else
                {
                    string botName = botChannel.Id?.Split('@').FirstOrDefault();
                    QueueLoginCredentials credentials = botCredentials.FirstOrDefault(c => c.Username == botName);
                    if (credentials != null)
                    {
                        return new MicrosoftAppCredentials(credentials.BotId, credentials.ClearPassword);
                    }
                }

                MicrosoftAppCredentials teamsCredentials = ((TeamsQueueListener)Queue.QueueListener).GetBotCredentials(botChannel);
                if (teamsCredentials == null)
                {
                    // Before the first successful load the timestamp is DateTime.MinValue, so the
                    // elapsed time always exceeds the minimum.
                    if (!reloadedCredentials && TimeSinceCredentialLoad() > MinimumTimeBetweenReloads)
                    {
                        LoadBotCredentialsFromDB();
                        reloadedCredentials = true;
                        continue;
                    }

                    Log.Error("Unable to match incoming bot ID (" + botChannel.Id + ") to any queue dispatcher credentials\r\n" +
                              botCredentials.Aggregate(string.Empty, (string s, QueueLoginCredentials credentials) => { return s + "[" + credentials.Username + " " + credentials.BotId + "]\r\n"; }));
                }

                return teamsCredentials;
            }
        }

        private TimeSpan TimeSinceCredentialLoad()
        {
            return DateTime.UtcNow - _credentialsCachedAtUTC;
        }

        private async Task SendErrorResponse(Activity reply)
        {
            try
            {
                // CreateReply makes From the bot account, so the bot's credentials sign the reply.
                TeamsQueueListener queueListener = (TeamsQueueListener)Queue.QueueListener;
                MicrosoftAppCredentials.TrustServiceUrl(reply.ServiceUrl, DateTime.MaxValue);
                using (CustomConnector connector = new CustomConnector(new Uri(reply.ServiceUrl), queueListener.GetBotCredentials(reply.From)))
                {
                    await connector.SendToConversationAsync(reply);
                }
            }
            catch (Exception x)
            {
                Log.Error("Exception in " + x.TargetSite.Name + ": " + x.Message, x);
                Log.Error(JsonConvert.SerializeObject(reply, Formatting.Indented));
            }
        }
    }
}
