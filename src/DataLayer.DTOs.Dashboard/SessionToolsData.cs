/*
 * Gathers what an agent's session panel shows from one session and a caller-supplied list of
 * standard replies, reducing each reply to a stub. Guest metadata is wrapped in a dictionary. The
 * agents who took part are listed in timestamp order, and the latest one is picked out separately.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Chime.Utils;
using DataLayer.Data;

namespace DataLayer.DTOs.Dashboard
{
    /// <summary>
    /// What the agent's session tools show for a session: guest data, question and the queue's standard replies.
    /// </summary>
    public class SessionToolsData
    {
        public SessionToolsData(Session session, List<StandardReply> standardReplies)
        {
            SessionID = session.SessionID;
            SessionGuid = session.SessionsGUID;
            QueueID = session.QueueID;
            SessionStartTime = session.SessionStartTime;
            // A missing wait time becomes zero.
            WaitTime = session.WaitTime.GetValueOrDefault();
            Question = session.Question?.Questions;
            Resolved = session.Resolved;
            SeekerData = new SeekerDataDictionary(session.MetaData);
            // Ordering by Timestamp makes the last id the most recent participating agent.
            ExpertIds = session.SessionExperts.Where(se => se.Participated).OrderBy(se => se.Timestamp).Select(se => se.ExpertID).ToList();
            // -1 when no agent participated. Example: participants 7 then 3 give ExpertIds [7, 3]
            // and ExpertId 3.
            ExpertId = ExpertIds.Count > 0 ? ExpertIds.Last() : -1;
            TransferredFromSessionID = session.TransferredFromSessionID;
            // Null when the session was not transferred.
            TransferredFromQueueName = session.TransferedFromQueue?.Name;
            StandardReplies = standardReplies.Select(r => new StandardReplyStub(r)).ToList();
        }

        public int SessionID { get; set; }
        public string SessionGuid { get; set; }
        public int QueueID { get; set; }
        public DateTime SessionStartTime { get; set; }
        public TimeSpan WaitTime { get; set; }
        public string Question { get; set; }
        public bool Resolved { get; set; }
        public SeekerDataDictionary SeekerData { get; set; }
        public int ExpertId { get; set; }
        public List<int> ExpertIds { get; set; }
        public int? TransferredFromSessionID { get; set; }
        public string TransferredFromQueueName { get; set; }
        public List<StandardReplyStub> StandardReplies { get; set; }
    }
}
