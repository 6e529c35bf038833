/*
 * Tracks one conversation between a bot and a user, keyed in BotSessionCache by the conversation's
 * chat ID. CreateFromIncomingActivity finds or registers the session, and AddMessage records later
 * activities and raises MessageReceived for the user's messages. SendMessageToUser and
 * SendStateChangeEvent build activities from the bot to the user on the stored conversation and
 * service URL, and Send posts them. OnChatEnded removes the session from the cache. The activity
 * list is guarded by locking on itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Chime.Enums;
using log4net;
using Microsoft.Bot.Connector.Authentication;
using Microsoft.Bot.Schema;
using QueueBot.Interfaces;

namespace QueueBot.Teams
{
    /// <summary>
    /// A conversation between one of the queue's bots and a user (seeker or agent), tracked in the BotSessionCache.
    /// Incoming activities are added with AddMessage; messages from the user are raised as MessageReceived.
    /// </summary>
    public class BotChatSession
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private readonly List<Activity> _activities = new List<Activity>();
        private readonly ConversationAccount _conversation;
        private readonly string _serviceUrl;
        private readonly bool _webOnly;

        protected BotChatSession(Activity activity, MicrosoftAppCredentials credentials, bool webOnly)
        {
            if (activity == null)
            {
                throw new ArgumentNullException(nameof(activity));
            }

            // An ID starting with "28:" is taken as the bot's, so the bot and user roles come out
            // right whichever side sent the first activity.
            var fromBot = activity.From?.Id?.StartsWith("28:") == true;
            Bot = new BotChatUser(fromBot ? activity.From : activity.Recipient);
            Sender = new BotChatUser(fromBot ? activity.Recipient : activity.From);
            ChatId = new ChatID(activity.Conversation.Id);
            ChannelId = activity.ChannelId;
            BotCredentials = credentials;
            _conversation = activity.Conversation;
            _serviceUrl = activity.ServiceUrl;
            _webOnly = webOnly;
            // The list starts with one activity and nothing removes entries, so FirstActivity and
            // MostRecentActivity always find one.
            _activities.Add(activity);
        }

        public ChatID ChatId { get; }

        public string ChannelId { get; }

        public BotChatUser Bot { get; }

        public BotChatUser Sender { get; }

        public IEnumerable<BotChatUser> Participants => new[] { Sender, Bot };

        public MicrosoftAppCredentials BotCredentials { get; }

        /// <summary>
        /// Stays -1 until the conversation is linked to a chat session.
        /// </summary>
        public int ChimeSessionId { get; set; } = -1;

        public event EventHandler<BotChatMessage> MessageReceived;

        public static BotChatSession CreateFromIncomingActivity(Activity activity, MicrosoftAppCredentials credentials, bool webOnly, out bool isNewSession)
        {
            var chatId = new ChatID(activity.Conversation.Id);
            if (BotSessionCache.Instance.TryGet(chatId, out var existing))
            {
                isNewSession = false;
                // The incoming activity is not recorded here; that is left to AddMessage.
                return existing;
            }

            var session = new BotChatSession(activity, credentials, webOnly);
            // TryAdd fails if another thread registered the same chat first, and then that cached
            // session is returned and this one discarded. If the cached one cannot be read either,
            // the new, untracked session is returned with isNewSession false.
            isNewSession = BotSessionCache.Instance.TryAdd(session);
            if (!isNewSession && BotSessionCache.Instance.TryGet(chatId, out existing))
            {
                return existing;
            }

            return session;
        }

        /// <summary>
        /// Records an incoming activity; a message from the user is passed on to MessageReceived.
        /// </summary>
        public void AddMessage(Activity activity)
        {
            lock (_activities)
            {
                // An activity the list already contains is not stored again, but it is still
                // raised below.
                if (!_activities.Contains(activity))
                {
                    _activities.Add(activity);
                }
            }

            // Messages sent by the bot itself are not raised.
            if (activity.Type == ActivityTypes.Message && activity.From?.Id != Bot.ID)
            {
                MessageReceived?.Invoke(this, new BotChatMessage(activity));
            }
        }

        public Activity FirstActivity()
        {
            lock (_activities)
            {
                return _activities.First();
            }
        }

        public Activity MostRecentActivity()
        {
            lock (_activities)
            {
                return _activities.Last();
            }
        }

        /// <summary>
        /// The first message the user sent in this conversation, or null.
        /// </summary>
        public BotChatMessage FirstMessage()
        {
            Activity first;
            lock (_activities)
            {
                // Only messages from the user count; the bot's own messages are skipped.
                first = _activities.FirstOrDefault(a => a.Type == ActivityTypes.Message && a.From?.Id != Bot.ID);
            }

            return first == null ? null : new BotChatMessage(first);
        }

        public async Task<bool> SendMessageToUser(string text, ChimeAttachmentData attachments = null, ChimeContextData chimeContext = null)
        {
            var reply = CreateActivity(ActivityTypes.Message, chimeContext);
            reply.Text = text;
            // Attachments and their layout are set only when there are attachments, so a text-only
            // reply keeps the activity's defaults.
            if (attachments != null && attachments.HasAttachments)
            {
                reply.Attachments = attachments.Attachments;
                reply.AttachmentLayout = attachments.AttachmentLayout;
            }

            return await Send(reply);
        }

        /// <summary>
        /// Tells the user's client that the chat session changed state (the web client shows it).
        /// </summary>
        public async Task SendStateChangeEvent(SessionState currentState, SessionState previousState)
        {
            // Teams clients get no state events.
            if (ChannelId == "msteams")
            {
                return;
            }

            // The channel data carries the session ID, the new state and the user's ID, and the
            // value names both states as text.
            var stateEvent = CreateActivity("event", new ChimeContextData { SessionID = ChimeSessionId, SessionState = currentState, RecipientSip = Sender.ID });
            stateEvent.Value = new { currentState = currentState.ToString(), previousState = previousState.ToString() };
            await Send(stateEvent);
        }

        public Task OnChatEnded(BotChatSessionEndedReason reason)
        {
            Log.Debug($"Session {ChimeSessionId}: chat {ChatId} with {Sender} ended, reason={reason}");
            BotSessionCache.Instance.Remove(ChatId, reason);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Every outgoing activity gets a fresh ID and timestamp. When no context is given, the
        /// channel data defaults to the session ID and the user's ID.
        /// </summary>
        private Activity CreateActivity(string type, ChimeContextData chimeContext)
        {
            return new Activity(type)
            {
                Id = Guid.NewGuid().ToString(),
                Timestamp = DateTimeOffset.UtcNow,
                From = Bot.Account,
                Recipient = Sender.Account,
                Conversation = _conversation,
                ServiceUrl = _serviceUrl,
                ChannelId = ChannelId,
                ChannelData = chimeContext ?? new ChimeContextData { SessionID = ChimeSessionId, RecipientSip = Sender.ID },
            };
        }

        private async Task<bool> Send(Activity activity)
        {
            try
            {
                // The service URL is trusted with no expiry before sending, so the connector's
                // authenticated call to it is allowed.
                AppCredentials.TrustServiceUrl(_serviceUrl, DateTime.MaxValue);
                // A connector is created for each send and disposed right after it.
                using (var connector = new CustomConnector(new Uri(_serviceUrl), BotCredentials, _webOnly))
                {
                    await connector.SendToConversationAsync(activity);
                }

                return true;
            }
            catch (Exception ex)
            {
                Log.Error($"Session {ChimeSessionId}: unable to send to {Sender} in chat {ChatId}", ex);
                // Any failure is logged and reported as false instead of being thrown.
                return false;
            }
        }
    }
}
