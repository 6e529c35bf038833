namespace Chime.IPC.Commands
{
    public class QueueAvailabilityCommand : IpcCommand
    {
        public int QueueId { get; set; }
        public bool IsAvailable { get; set; }
    }
}
