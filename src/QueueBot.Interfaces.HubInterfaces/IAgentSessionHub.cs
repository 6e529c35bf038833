/*
 * Declares one agent-to-session call that sends a single agent message model.
 */
namespace QueueBot.Interfaces.HubInterfaces
{
    public interface IAgentSessionHub
    {
        void SendMessage(AgentMessageModel msg);
    }
}
