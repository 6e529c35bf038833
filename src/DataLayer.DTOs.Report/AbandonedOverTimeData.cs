/*
 * Copies a session's start time and queue id into a small record for abandoned-chat reporting, and
 * ToString renders it as indented JSON through Newtonsoft.Json.
 */
using System;
using System.Xml.Serialization;
using DataLayer.Data;
using Newtonsoft.Json;

namespace DataLayer.DTOs.Report
{
    public class AbandonedOverTimeData
    {

        public AbandonedOverTimeData(Session s)
        {
            this.SessionStartTime = s.SessionStartTime;
            this.QueueID = s.QueueID;

        }
        public DateTime SessionStartTime { get; set; }
        public int QueueID { get; set; }

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this, Formatting.Indented);
        }
    }
}
