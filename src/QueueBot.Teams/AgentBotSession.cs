/*
 * Tracks the bot's conversation with an agent for a given chat session and agent. It registers
 * itself in the session cache on construction and throws AlreadyTrackedChatException if that
 * conversation is already tracked.
 */
using Microsoft.Bot.Connector.Authentication;
using Microsoft.Bot.Schema;

namespace QueueBot.Teams
{
    /// <summary>
    /// The bot's conversation with an agent taking part in a chat session.
    /// </summary>
    public class AgentBotSession : BotChatSession
    {
        public AgentBotSession(Activity activity, MicrosoftAppCredentials credentials, bool webOnly, int chimeSessionId, int agentId)
            : base(activity, credentials, webOnly)
        {
            ChimeSessionId = chimeSessionId;
            AgentId = agentId;
            if (!BotSessionCache.Instance.TryAdd(this))
            {
                throw new AlreadyTrackedChatException(ChatId);
            }
        }

        public int AgentId { get; set; }

        public bool IsAgent { get; set; }
    }
}
