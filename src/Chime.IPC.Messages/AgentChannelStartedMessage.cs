using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using QueueBot.Interfaces;
using System;

namespace Chime.IPC.Messages
{

    public enum AgentChannelType
    {
        None = 0,

        Prompt = 1,

        ConnectedChat = 2,

        Invite = 3,
        TeamsConversation = ConnectedChat, AgentConnection = ConnectedChat
    }

    public class AgentChannelStartedMessage : IpcMessage
    {
        public string ChatId { get; set; }

        public int QueueId { get; set; }

        public int AgentID { get; set; }

        public string AgentUpn { get; set; }

        [JsonConverter(typeof(StringEnumConverter))]
        public AgentChannelType Type { get; set; }

        public int ChimeSessionId { get; set; }

        public AgentChannelStartedMessage(string chatId, int queueId, AgentChannelType type, IExpert agent, int sessionId)
        {
            ChatId    = chatId;
            QueueId   = queueId;
            AgentID   = agent.ID;
            AgentUpn  = agent.LoginName;
            Type      = type;
            ChimeSessionId = sessionId;
        }

        [Obsolete("Only for JSON serialization", true)]
        public AgentChannelStartedMessage() {}
    }
}
