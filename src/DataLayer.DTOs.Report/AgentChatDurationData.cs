/*
 * Works out how long one agent was connected in a session by adjusting the session's total
 * connected time when the chat involved a transfer between agents.
 */
using System;
using System.Linq;
using System.Xml.Serialization;
using DataLayer.Data;
using Newtonsoft.Json;

namespace DataLayer.DTOs.Report
{
    using DataLayer.Data;
    public class AgentChatDurationData
    {
        public AgentChatDurationData(Session s, Expert expert, SessionExpert sessionExpert)
        {
            this.WaitTime = s.WaitTime;
            this.ConnectedTime = s.ConnectedTime;
            this.AgentFullName = expert.FirstName + " " + expert.LastName;

            // When this agent's entry is marked Transferred, connection is taken to start at
            // StartedRoutingUTC plus WaitTime, and the gap from there to the transfer timestamp is
            // subtracted. For example, with a 10:00 routing start, a 2-minute wait, a 10:07
            // transfer and 15 connected minutes, the result is 15 - 5 = 10 minutes. Any null
            // operand makes the result null.
            if( sessionExpert.DeclineReason == (int)ExpertDeclineReason.Transferred)
            {
                DateTime? fromWhen = s.StartedRoutingUTC + s.WaitTime;
                DateTime? transferTime = sessionExpert.Timestamp;
                this.ConnectedTime = ConnectedTime - (transferTime - fromWhen);
            }
            else
            {
                // Otherwise, if more than one agent participated and one participant is marked
                // Transferred, this agent's time becomes the span from connection start to that
                // transfer. With the figures above, that is 5 minutes.
                if( s.SessionExperts.Count(se => se.Participated) > 1 )
                {
                    var transferredSessionExpert= s.SessionExperts.FirstOrDefault(se => (se.Participated && se.DeclineReason == (int)ExpertDeclineReason.Transferred));

                    if (transferredSessionExpert != null)
                    {
                        DateTime? fromWhen = s.StartedRoutingUTC + s.WaitTime;
                        DateTime? transferTime = transferredSessionExpert.Timestamp;
                        this.ConnectedTime = transferTime - fromWhen;
                    }

                }

            }
        }
        public string AgentFullName { get; set; }
        public TimeSpan? WaitTime { get; set; }
        public TimeSpan? ConnectedTime { get; set; }

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this, Formatting.Indented);
        }
    }
}
