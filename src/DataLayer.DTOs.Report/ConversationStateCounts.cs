/*
 * Holds one integer count per conversation outcome (connected, dropped, timed out, rolled over,
 * completed, queue unavailable), set by callers, with ToString producing indented JSON.
 */
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace DataLayer.DTOs.Report
{
    public class ConversationStateCounts
    {
        public int Connected { get; set; }
        public int Dropped { get; set; }
        public int TimedOut { get; set; }
        public int RolledOver { get; set; }
        public int Completed { get; set; }
        public int QueueUnavailable { get; set; }

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this, Formatting.Indented);
        }
    }
}
