using QueueBot.Interfaces;

namespace Chime.IPC.Messages
{
    /// <summary>
    /// Contains info about agents who were locked during push, invite or hunt routing
    /// </summary>
    public class AgentLockedMessage : IpcMessage
    {

        public LockoutAgentEventArgs Arg { get; set; }
    }
}
