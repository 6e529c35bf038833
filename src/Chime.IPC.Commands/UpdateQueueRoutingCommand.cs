using Chime.IPC.Messages;

namespace Chime.IPC.Commands
{
    public class UpdateQueueRoutingCommand : IpcCommand
    {
        public QueueRoutingArgs Args { get; set; }
    }
}
