/*
 * Holds an expert's admin flag and three lists of queue IDs (manager, expert, read-only manager),
 * and renders itself as indented JSON for display or logging.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace DataLayer
{
    public class ExpertMembershipDetails
    {
        public bool IsAdmin { get; set; }
        public List<int> ManagerOfQueues { get; set; }
        public List<int> ExpertInQueues { get; set; }
        public List<int> ReadonlyManagerOfQueues { get; set; }

        /// <summary>
        /// Starts each list empty rather than null, so a freshly built instance can take queue IDs
        /// without null checks.
        /// </summary>
        public ExpertMembershipDetails()
        {
            ManagerOfQueues = new List<int>();
            ExpertInQueues = new List<int>();
            ReadonlyManagerOfQueues = new List<int>();
            IsAdmin = false;
        }

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this, Formatting.Indented);
        }
    }
}
