/*
 * Summarizes a running queue for an online-queue listing: queue and dispatcher names, IDs, channel
 * type and enabled state, plus process fields (PID, memory, user) that the constructor does not
 * set and that stay at their defaults until filled elsewhere.
 */
using DataLayer.Data;
using Newtonsoft.Json;

namespace DataLayer.DTOs.Queue
{
    public class LyncOnlineQueueInfo
    {
        public LyncOnlineQueueInfo() {}

        public LyncOnlineQueueInfo(Data.Queue q)
        {
            queueName = q.Name;
            dispatcherName = q.Channel.Username;
            DispatcherType = q.Channel.ChannelType.Name;
            dispatcherID = q.Channel.ChannelID;
            queueID = q.QueueID;
            status = q.IsEnabled;
            // Nests the same enabled flag and queue ID that status and queueID already hold.
            queueInfo = new QueueStatusInfo { available = q.IsEnabled, queueID = q.QueueID };
        }

        // Lync queue name
        public string queueName { get; set; }
        // Lync dispatcher name
        public string dispatcherName { get; set; }
        public bool status { get; set; }
        public int queueID { get; set; }
        public int QueuePID { get; set; }
        public QueueStatusInfo queueInfo { get; set; }
        public double QueueMemoryUsage { get; set; }
        public string QueueUser { get; set; }
        public string DispatcherType { get; set; }
        public int dispatcherID { get; set; }

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this, Formatting.Indented);
        }

    }
}
