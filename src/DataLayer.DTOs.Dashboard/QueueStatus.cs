/*
 * Builds one queue's dashboard row from a QueueTemp, two QueueStatusDurations (the second labelled
 * last hour) and a QueueState, and prints it as indented JSON.
 */
using System;
using Chime.Enums;
using Newtonsoft.Json;

namespace DataLayer.DTOs.Dashboard
{
    public class QueueStatus
    {
        public QueueStatus(QueueTemp dbQueue, QueueStatusDurations durations, 
            QueueStatusDurations durationsLastHour, QueueState state)
        {
            QueueID = dbQueue.QueueID;
            Name = dbQueue.Name;
            ExpertsAllocated = dbQueue.expertCount;
            AverageWait = durations.AvgWait;
            // Average duration is average connected time plus average wait, e.g. 180 s connected
            // and 60 s wait give 240 s; the two averages may be taken over different subsets of
            // sessions.
            AverageDuration = durations.AvgConnected + durations.AvgWait;
            AverageWaitLastHour = durationsLastHour.AvgWait;
            AverageDurationLastHour = durationsLastHour.AvgConnected + durationsLastHour.AvgWait;
            LongestWait = durations.LongestWait;
            // The queue state is stored as its integer value, not as the enum.
            IsEnabled = (int) state;
        }

        public QueueStatus()
        {
        }

        public int QueueID { get; set; }
        public string Name { get; set; }
        public int ExpertsAllocated { get; set; }
        public TimeSpan AverageWait { get; set; }
        public TimeSpan AverageDuration { get; set; }
        public TimeSpan AverageDurationLastHour { get; set; }
        public TimeSpan AverageWaitLastHour { get; set; }
        public TimeSpan LongestWait { get; set; }
        public int IsEnabled { get; set; }

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this, Formatting.Indented);
        }
    }
}
