using QueueBot.Interfaces;

namespace Chime.IPC.Commands
{
    public class LockAgentCommand : IpcCommand
    {
        public LockoutAgentEventArgs Arg { get; set; }

    }
}
