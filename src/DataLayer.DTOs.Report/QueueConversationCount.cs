/*
 * Holds a queue's name, id and a conversation count set by the caller, and renders itself as
 * indented JSON.
 */
using System.Xml.Serialization;
using DataLayer.Data;
using Newtonsoft.Json;

namespace DataLayer.DTOs.Report
{
    public class QueueConversationCount
    {
        public string QueueName { get; set; }
        public int Count { get; set; }
        public int QueueId { get; set; }

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this, Formatting.Indented);
        }
    }
}
