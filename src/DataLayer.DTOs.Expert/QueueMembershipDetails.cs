/*
 * Describes one queue an expert belongs to: the queue's ID, its name, and whether the queue lets
 * agents disable themselves.
 */
using System.Collections.Generic;
using System.Web;
using DataLayer.Data;
using Chime.Utils;
using Chime.Enums;
using System.ComponentModel.DataAnnotations;

namespace DataLayer.DTOs.Expert
{
    using DataLayer.Data;
    public class QueueMembershipDetails
    { 
        public QueueMembershipDetails(QueueExpert q)
        {
            this.id = q.QueueID;
            this.name = q.Queue.Name;
            AllowAgentToDisable = q.Queue.AllowAgentsToDisable;
        }
        /// <summary>
        /// The constructor does not set this, so it holds the enum's zero value until a caller
        /// assigns it.
        /// </summary>
        public QueueExpertDisabledState enabled { get; set; }

        public int id { get; set; }

        public string name { get; set; }

        public bool AllowAgentToDisable { get; set; }


        public override string ToString()
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(this, Newtonsoft.Json.Formatting.Indented);
        }
    }
}
