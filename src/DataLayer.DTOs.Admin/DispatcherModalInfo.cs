/*
 * Builds the editable form data for one dispatcher channel. Unlike the grid row, it keeps the
 * dispatcher-type and channel-type IDs so the form can preselect them. It holds the first linked
 * queue as a QueueNameId. The password field is always filled with a fixed mask and never with the
 * channel's value.
 */
using System.Collections.Generic;
using System.Linq;
using System.Web;
using DataLayer.Data;
using Chime.Utils;
using Chime.Enums;
using System.ComponentModel.DataAnnotations;

namespace DataLayer.DTOs.Admin
{
    public class DispatcherModalInfo
    {
        public DispatcherModalInfo(Channel dispatcher)
        {
            id = dispatcher.ChannelID;
            sip = dispatcher.URI;
            description = dispatcher.Description;
            // accountType holds the DispatcherTypeID and platformType holds the ChannelTypesID.
            // Both are numeric keys, not display names.
            accountType = dispatcher.DispatcherTypeID;
            platformType = dispatcher.ChannelTypesID;
            server = dispatcher.ServerFQDN;
            username = dispatcher.Username;
            password = "********"; //we don't want to send the password back do we?
            domain = dispatcher.Domain;
            isVerified = dispatcher.IsVerified;
            email = dispatcher.ConnectionInfo;
            // The first queue mapped to an ID and name pair. Queue stays null when the channel has
            // no queues.
            Queue = dispatcher.Queues.Select(q => new QueueNameId(q)).FirstOrDefault();
        }

        public int id { get; set; }

        public string sip { get; set; }

        public string description { get; set; }

        public int accountType { get; set; }

        public int platformType { get; set; }

        public string server { get; set; }

        public string username { get; set; }

        public string password { get; set; }

        public string domain { get; set; }

        public bool? isVerified { get; set; }

        public string email { get; set; }

        public QueueNameId Queue { get; set; }

        public override string ToString()
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(this, Newtonsoft.Json.Formatting.Indented);
        }
    }
}
