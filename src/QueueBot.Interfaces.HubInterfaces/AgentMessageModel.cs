/*
 * Model holding a single message text for an agent.
 */
namespace QueueBot.Interfaces.HubInterfaces
{
    public class AgentMessageModel
    {
        public string Text { get; set; }
    }
}
