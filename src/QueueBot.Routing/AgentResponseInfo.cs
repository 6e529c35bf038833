using System;
using Microsoft.Bot.Schema.Teams;
using QueueBot.Interfaces;

namespace QueueBot.Routing
{
    /// <summary>
    /// An agent's answer to a chat prompt (picking a waiting chat), with what is needed to open the chat with that agent.
    /// </summary>
    public class AgentResponseInfo
    {
        public AgentResponseInfo(IExpert expert, TeamsChannelAccount agentChannel, ChatID promptChatId, string tenantId, string serviceUrl, bool webOnly)
        {
            Expert = expert ?? throw new ArgumentNullException(nameof(expert));
            AgentChannel = agentChannel;
            PromptChatId = promptChatId;
            TenantId = tenantId;
            ServiceUrl = serviceUrl;
            WebOnly = webOnly;
        }

        public IExpert Expert { get; }

        public TeamsChannelAccount AgentChannel { get; }

        public ChatID PromptChatId { get; }

        public string TenantId { get; }

        public string ServiceUrl { get; }

        public bool WebOnly { get; set; }

        public int SessionId { get; set; }

        public Guid OperationID { get; set; } = Guid.NewGuid();
    }
}
