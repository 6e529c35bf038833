using QueueBot.Interfaces;

namespace Chime.IPC.Commands
{
    public class ExpertConcurrentChatsChangedCommand : IpcCommand
    {
        public ExpertConcurrentSeekerChangedEventArgs Arg { get; set; }
    }
}
