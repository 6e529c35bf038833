using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using DataLayer.Data;
using Chime.Utils;
using Chime.Enums;
using System.ComponentModel.DataAnnotations;
using DataLayer.DTOs.Admin;
using Newtonsoft.Json;

namespace DataLayer.DTOs.Expert
{
    using DataLayer.Data;
    /// <summary>
    /// This was originally crafted for the admin page, where expert details were 
    /// required.  Later was also used for logging into the expert page, more 
    /// details are being required now
    /// </summary>
    public class ExpertDetails
    {
        public int id { get; set; }
        public string fName { get; set; }
        public string lName { get; set; }
        public string email { get; set; }
        public string sip { get; set; }
        public List<QueueMembershipDetails> belongsToQueues { get; set; }
        public string presence { get; set; }
        public Guid GUID { get; set; } //Because of how this gets assembled, nullable may cause issues when used from LINQ.

        public int? CurrentChatCount { get; set; } //Nullable because used from LINQ querying using a left join.

        [JsonProperty("activeCount")]
        public int ActiveCount => CurrentChatCount.GetValueOrDefault(); //So we can see this for expert page JSON client, but not break existing uses of this.

        [JsonProperty("name")]
        public string DisplayName => $"{fName} {lName}"; //So we can see this for expert page JSON client, but not break existing uses of this.

        public ExpertDetails()
        {
            // Starts with an empty list, so callers can add without a null check.
            this.belongsToQueues = new List<QueueMembershipDetails>();
        }

        public ExpertDetails(DataLayer.Data.Expert expert)
        {
            this.id = expert.ExpertID;
            this.fName = expert.FirstName;
            this.lName = expert.LastName;
            this.email = expert.Email;
            this.sip = expert.URI;
            // Memberships are filtered by the Active and QueueActive extensions before they are
            // mapped.
            this.belongsToQueues = expert.QueueExperts.AsQueryable()
                                                      .Active()
                                                      .QueueActive()
                                                      .Select(q => new QueueMembershipDetails(q))
                                                      .Distinct()
                                                      .ToList();
            this.GUID = expert.GUID;
        }

        public override string ToString()
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(this, Newtonsoft.Json.Formatting.Indented);
        }
    }
}
