using QueueBot.Interfaces;

namespace Chime.IPC.Messages
{
    public class ExpertConcurrentChatsChangedMessage : IpcMessage
    {
        public ExpertConcurrentSeekerChangedEventArgs Args { get; set; }
    }
}
