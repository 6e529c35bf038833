/*
 * Counts, for one agent, the sessions in a given set that the agent answered and those the agent
 * joined through an accepted web invite, next to the agent's display name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using DataLayer.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DataLayer.DTOs.Report
{
    public class AgentConversationCount
    {
        public AgentConversationCount(ExpertNameData agent, IEnumerable<Session>  queueSessions)
        {
            this.AgentFullName = agent.FullName;
            
            this.Count =  queueSessions.Count( qs => 
            {
                // A session is credited to this agent only when the first participating
                // SessionExpert is theirs, so a later participant in the same session is not
                // counted here.
                SessionExpert acceptedSessionExpert = qs.SessionExperts.FirstOrDefault(se => se.Participated);
         
                return acceptedSessionExpert != null && acceptedSessionExpert.ExpertID == agent.ExpertID;
            });

            this.InvitedCount = queueSessions.Count(qs =>
            {
                // Here any participating entry for this agent with the WebInviteAccepted response
                // counts, not only the first participant.
                SessionExpert invitedSessionExpert = qs.SessionExperts.FirstOrDefault(se => (se.Participated && se.DeclineReason == (int)ExpertResponse.WebInviteAccepted && se.ExpertID == agent.ExpertID));

                    return  invitedSessionExpert != null;

            });


        }

        public AgentConversationCount()
        {
            
        }
        public string AgentFullName { get; set; }
        public int Count { get; set; }
        public int InvitedCount { get; set; }
        public int ExpertId { get; set; }

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this, Formatting.Indented);
        }
    }
}
