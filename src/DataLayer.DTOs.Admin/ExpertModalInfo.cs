using System;
using System.Linq;
using System.Web;
using DataLayer.Data;
using Chime.Utils;

namespace DataLayer.DTOs.Admin
{
    public class ExpertModalInfo
    {
        /// <summary>
        /// accountType and platformType are never set here, so they stay 0 on objects built from an
        /// entity.
        /// </summary>
        public ExpertModalInfo(Data.Expert expert)
        {
            id = expert.ExpertID;
            sip = expert.URI;
            firstName = expert.FirstName;
            lastName = expert.LastName;
            email = expert.Email;
            maxDay = expert.MaxConversationsDay;
            maxConcur = expert.MaxConcurrent;
            isAdmin = expert.IsAdmin;
            loginName = expert.LoginName;
            Guid = expert.GUID;
            // Archived memberships are left out. An expert with no active queues gets an empty
            // array, not null.
            MemberOf = expert.QueueExperts.Where(e => !e.IsArchived).Select(qe => new QueueNameId(qe)).ToArray();
            ApiKey = expert.ApiKey;
            ApiKeyCreated = expert.ApiKeyCreated;
        }

        public int id { get; set; }

        public string sip { get; set; }

        public string firstName { get; set; }

        public string lastName { get; set; }

        public string email { get; set; }

        public int maxDay { get; set; }

        public int maxConcur { get; set; }

        public bool isAdmin { get; set; }

        //not a property on expert won't be sent when building editContent box, only used when creating a new expert
        public int accountType { get; set; }

        //not a property on expert won't be sent when building editContent box, only used when creating a new expert
        public int platformType { get; set; }
        public string loginName { get; set; }
        public Guid Guid { get; set; }
        public QueueNameId[] MemberOf { get; set; }
        public Guid? ApiKey { get; set; }
        public DateTime? ApiKeyCreated { get; set; }

        public override string ToString()
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(this, Newtonsoft.Json.Formatting.Indented);
        }
    }
}
