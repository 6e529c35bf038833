/*
 * Copies a session's start time, nullable wait time and nullable connected time into a flat record
 * for chat-duration reports. ToString serializes the record as indented JSON with Newtonsoft.Json.
 */
using System;
using System.Xml.Serialization;
using DataLayer.Data;
using Newtonsoft.Json;

namespace DataLayer.DTOs.Report
{
    public class ChatDurationData
    {
        public ChatDurationData(Session s)
        {
            this.SessionStartTime = s.SessionStartTime;
            this.WaitTime = s.WaitTime;
            this.ConnectedTime = s.ConnectedTime;
        }

        public DateTime SessionStartTime { get; set; }
        public TimeSpan? WaitTime { get; set; }
        public TimeSpan? ConnectedTime { get; set; }

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this, Formatting.Indented);
        }
    }
}
