namespace Chime.IPC.Commands
{
    public class ShutdownQueueCommand : IpcCommand
    {
        public int QueueId { get; set; }
    }
}
