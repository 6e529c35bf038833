/*
 * Holds per-queue session counts by outcome plus an ASA value, with a derived acceptance ratio and
 * an addition operator that combines two sets of counts.
 */
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace DataLayer.DTOs.Report
{
    public class QueueTrafficStats
    {
        public string QueueName { get; set; }
        public int QueueId { get; set; }
        public int Dropped { get; set; }
        public int TimedOut { get; set; }
        public int Answered { get; set; }
        public int QueueUnavailable { get; set; }
        public int Total { get; set; }
        /// <summary>
        /// The ratio is Answered over Answered plus Dropped plus TimedOut; queue-unavailable,
        /// deflected and rolled-over sessions are left out. For example, 6 answered, 3 dropped and
        /// 1 timed out give 0.6. When all three counts are zero, the double division yields NaN.
        /// </summary>
        public double AcceptanceRatio { get { return (double)Answered / (Answered + Dropped + TimedOut); } }
        public double ASA { get; set; }
        public int Disconnected { get; set; }
        public int Waiting { get; set; }
        public int Deflected { get; set; }
        public int RolledOver { get; set; }

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this, Formatting.Indented);
        }

        /// <summary>
        /// The sum adds every count field but leaves QueueName, QueueId and ASA at their defaults,
        /// so a combined result has no name, id 0 and ASA 0.
        /// </summary>
        public static QueueTrafficStats operator +(QueueTrafficStats l, QueueTrafficStats r)
        {
            return new QueueTrafficStats()
            {
                Dropped = l.Dropped + r.Dropped,
                TimedOut = l.TimedOut + r.TimedOut,
                Answered = l.Answered + r.Answered,
                Waiting = l.Waiting + r.Waiting,
                Disconnected = l.Disconnected + r.Disconnected,
                Total = l.Total + r.Total,
                QueueUnavailable = l.QueueUnavailable + r.QueueUnavailable,
                Deflected = l.Deflected + r.Deflected,
                RolledOver = l.RolledOver + r.RolledOver
            };
        }
    }
}
