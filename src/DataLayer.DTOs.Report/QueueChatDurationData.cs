/*
 * Captures a session's queue id and name together with its nullable wait and connected times as
 * one per-queue duration row. The name is read through s.Queue, so that reference must be non-null
 * at construction. ToString produces indented JSON.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using DataLayer.Data;
using Newtonsoft.Json;

namespace DataLayer.DTOs.Report
{
    public class QueueChatDurationData
    {
        public QueueChatDurationData(Session s)
        {
            this.QueueID = s.QueueID;
            this.QueueName = s.Queue.Name;
            this.WaitTime = s.WaitTime;
            this.ConnectedTime = s.ConnectedTime;
        }
        public string QueueName { get; set; }
        public TimeSpan? WaitTime { get; set; }
        public TimeSpan? ConnectedTime { get; set; }
        public int QueueID { get; set; }

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this, Formatting.Indented);
        }
    }
}
