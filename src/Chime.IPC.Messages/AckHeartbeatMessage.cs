using DataLayer.DTOs.Health;

namespace Chime.IPC.Messages
{
    public class AckHeartbeatMessage : IpcMessage
    {
        public int QueueId { get; set; }

        public QueueHealthMonitor HealthMonitor { get; set; }
    }
}
