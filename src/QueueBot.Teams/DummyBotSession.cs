/*
 * Builds a bot session for a given conversation and user with no real chat behind it, and places
 * it in the shared session cache so the conversation looks occupied.
 */
using System;
using Microsoft.Bot.Connector.Authentication;
using Microsoft.Bot.Schema;

namespace QueueBot.Teams
{
    /// <summary>
    /// Occupies a conversation in the BotSessionCache without a chat behind it (simulates a stale tracked chat).
    /// </summary>
    public class DummyBotSession : BotChatSession
    {
        private DummyBotSession(Activity activity, MicrosoftAppCredentials credentials)
            : base(activity, credentials, true)
        {
        }

        public static DummyBotSession Create(string conversationId, ChannelAccount user, MicrosoftAppCredentials credentials)
        {
            // Only the conversation ID is set on the conversation, and the recipient is the bot's
            // own account.
            var activity = new Activity(ActivityTypes.Message)
            {
                Timestamp = DateTimeOffset.UtcNow,
                From = user,
                Recipient = credentials.GetBotChannelAccount(),
                Conversation = new ConversationAccount { Id = conversationId },
            };
            var session = new DummyBotSession(activity, credentials);
            // The result of TryAdd is ignored, and the session is returned either way.
            BotSessionCache.Instance.TryAdd(session);
            return session;
        }
    }
}
