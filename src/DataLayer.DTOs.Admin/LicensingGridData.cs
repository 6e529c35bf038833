/*
 * Builds one admin grid row for a license, with a queue label chosen by how many queues use it.
 */
using System.Linq;
using System.Web;
using DataLayer.Data;
using Chime.Utils;
using Chime.Enums;
using System.ComponentModel.DataAnnotations;

namespace DataLayer.DTOs.Admin
{
    public class LicenseGridData
    {
        public LicenseGridData(License l)
        {
            Id = l.LicenseID;
            Code = l.Key;
            var singleQueue = l.Queues.FirstOrDefault();
            // More than one queue gives "Multiple testing queues", exactly one gives that queue's
            // name, and none gives "N/A".
            QueueName = l.Queues.Count > 1 ? "Multiple testing queues" :
                        singleQueue != null ? singleQueue.Name : "N/A";

        }

        public int Id { get; set; }

        public string Code { get; set; }

        public string QueueName { get; set; }

        public override string ToString()
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(this, Newtonsoft.Json.Formatting.Indented);
        }
    }
}
