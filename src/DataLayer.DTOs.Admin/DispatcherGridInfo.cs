/*
 * Flattens a channel into one row of the admin dispatcher grid. It shows the dispatcher and
 * channel types by their names and the first linked queue's name. The modal DTO stores those types
 * as IDs instead.
 */
using System.Linq;
using System.Web;
using DataLayer.Data;
using Chime.Utils;
using Chime.Enums;
using System.ComponentModel.DataAnnotations;

namespace DataLayer.DTOs.Admin
{
    public class DispatcherGridInfo
    {
        public DispatcherGridInfo(Channel d)
        {
            id = d.ChannelID;
            sip = d.URI;
            description = d.Description;
            dispatcherType = d.DispatcherType.Name;
            platformType = d.ChannelType.Name;
            server = d.ServerFQDN;
            username = d.Username;
            domain = d.Domain;
            isVerified = d.IsVerified;
            // The email column is filled from the channel's ConnectionInfo, not from a field named
            // email.
            email = d.ConnectionInfo;
            // A channel with no queues gives an empty string here rather than null. When there are
            // several queues, only the first one enumerated is shown.
            QueueName = d.Queues.FirstOrDefault()?.Name ?? string.Empty;
        }

        public int id { get; set; }

        public string sip { get; set; }

        public string description { get; set; }

        public string dispatcherType { get; set; }

        public string platformType { get; set; }

        public string server { get; set; }

        public string username { get; set; }

        public string domain { get; set; }

        public bool? isVerified { get; set; }

        public string email { get; set; }

        public string QueueName { get; set; }

        public override string ToString()
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(this, Newtonsoft.Json.Formatting.Indented);
        }
    }
}
