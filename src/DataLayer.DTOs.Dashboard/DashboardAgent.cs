/*
 * Holds one agent's dashboard figures (availability, active and daily chat counts with their
 * limits, enable state and login details) and fills its role text from a permissions map keyed by
 * agent id, logging a warning when no entry matches.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Chime.Enums;
using DataLayer.DTOs.Expert;
using log4net;

namespace DataLayer.DTOs.Dashboard
{
    public class DashboardAgent
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public string name { get; set; }
        public int id { get; set; }
        public int available { get; set; }
        public int activeCount { get; set; }
        public int maxConcurrent { get; set; }
        public QueueExpertDisabledState enableState { get; set; }
        public string role { get; set; }
        public string loginName { get; set; }
        public string sip { get; set; }
        public int chatsToday { get; set; }
        public int maxChatsPerDay { get; set; }
        public Guid Guid { get; set; }

        public void AssignRole(Dictionary<int, MaxRolePermissions> roles)
        {
            // Looks up by id; when the id is absent, role keeps whatever value it had (null on a
            // new instance) and only a warning is written.
            if (roles.ContainsKey(id))
                role = roles[id].Pretty();
            else Log.WarnFormat("Did not find role for agent {0} {1} {2}", id, loginName, name);
        }
    }
}
