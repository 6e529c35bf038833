using QueueBot.Interfaces;

namespace Chime.IPC.Messages
{
    public class AliasStateMessage : IpcMessage
    {
        public AliasStateEventArgs Arg { get; set; }
    }
}
