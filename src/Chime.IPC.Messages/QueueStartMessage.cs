namespace Chime.IPC.Messages
{
    public class QueueStartMessage : IpcMessage
    {
        public bool Success { get; set; }

        public string Message { get; set; }

        public int QueueId { get; set; }
    }
}
