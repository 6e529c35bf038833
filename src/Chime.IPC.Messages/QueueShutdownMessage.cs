namespace Chime.IPC.Messages
{
    public class QueueShutdownMessage : IpcMessage
    {
        /// <summary>
        /// Set TRUE if the carbon copy is terminated normally
        /// </summary>
        public bool TerminatingNormally { get; set; }

        public int QueueId { get; set; }
    }
}
