/*
 * Request naming a chat session by GUID and its queue ID.
 */
namespace QueueBot.Interfaces.HubInterfaces
{
    public class AgentPickChatModel
    {
        public string SessionGuid { get; set; }
        public int QueueId { get; set; }
    }
}
