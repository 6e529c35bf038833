using QueueBot.Interfaces;

namespace Chime.IPC.Messages
{
    public class SessionStateChangedMessage : IpcMessage
    {
        public SessionStateChangedEventArgs Args { get; set; }
    }
}
