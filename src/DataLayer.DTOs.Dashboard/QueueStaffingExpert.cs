/*
 * Plain holder for one expert's staffing figures within a queue: concurrent-session limit and
 * current count, daily conversation limit and count, enable state and availability, printed as
 * indented JSON.
 */
using DataLayer.DTOs.Expert;
using Newtonsoft.Json;

namespace DataLayer.DTOs.Dashboard
{
    public class QueueStaffingExpert
    {
        public int ExpertID { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public int MaxConcurrent { get; set; }
        public int ActiveSessions { get; set; }
        public int MaxConversations { get; set; }
        public int ConversationsToday { get; set; }
        public QueueExpertDisabledState isEnabled { get; set; }
        public bool isAvailable { get; set; }

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this, Formatting.Indented);
        }
    }
}
