namespace Chime.IPC.Messages
{
    public class SignalQueueAvailabilityMessage : IpcMessage
    {
        public int QueueId { get; set; }

        public bool Online { get; set; }
    }
}
