/*
 * Captures a session's queue id, queue name, nullable wait time and start time as one row for
 * per-queue wait reporting. The constructor dereferences s.Queue, so the session's Queue must be
 * non-null. ToString serializes the row as indented JSON.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using DataLayer.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DataLayer.DTOs.Report
{
    public class QueueASA
    {
        public QueueASA(Session s)
        {
            this.QueueID = s.QueueID;
            this.QueueName = s.Queue.Name;
            this.WaitTime = s.WaitTime;
            this.SessionStartTime = s.SessionStartTime;
        }
        public string QueueName { get; set; }
        public TimeSpan? WaitTime { get; set; }
        public DateTime SessionStartTime { get; set; }
        public int QueueID { get; set; }
        public override string ToString()
        {
            return JsonConvert.SerializeObject(this, Formatting.Indented);
        }
    }
}
