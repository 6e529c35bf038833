/*
 * Flattens a queue into one row for the admin list of archived queues. It reads the queue's
 * channel, mode, members and creator. The constructor uses q.Channel, q.QueueMode and q.Expert
 * without null checks, so all three must be present.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using DataLayer.Data;
using Chime.Utils;
using Chime.Enums;
using System.ComponentModel.DataAnnotations;

namespace DataLayer.DTOs.Admin
{
    using DataLayer.Data;

    public class ArchivedQueue
    {
        public ArchivedQueue(Queue q)
        {
            id = q.QueueID;
            name = q.Name;
            description = q.Description;
            sip = q.Channel.URI;
            queueMode = q.QueueMode.Name;
            // Counts every non-archived member, managers included. For example, three active
            // members where one is a manager give agentCount 3 and managerCount 1.
            agentCount = q.QueueExperts.Count(e => !e.IsArchived);
            managerCount = q.QueueExperts.Count(e => e.IsManager && !e.IsArchived);
            // Creator's first and last name joined by one space. An empty last name leaves a
            // trailing space.
            creator = q.Expert.FirstName + " " + q.Expert.LastName;


        }

        public int id { get; set; }
        public string name { get; set; }
        public string description { get; set; }
        public string sip { get; set; }
        public string queueMode { get; set; }
        public int agentCount { get; set; }
        public int managerCount { get; set; }
        public string creator { get; set; }

        public override string ToString()
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(this, Newtonsoft.Json.Formatting.Indented);
        }
    }
}
