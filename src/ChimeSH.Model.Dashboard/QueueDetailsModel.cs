using DataLayer.DTOs;
using QueueBot.Core;
using System.Collections.Generic;
using System.Linq;

namespace ChimeSH.Model.Dashboard
{
    public class QueueDetailsModel
    {
        public bool success { get; private set; }
        public int total { get; private set; }

        public QueueSessionDetails[] QueueDetails { get; private set; }

        public QueueDetailsModel(int total, IEnumerable<QueueSessionDetails> sessions)
        {
            this.total = total;
            // QueueSessions doesn't track state of sessions once they are questioned, so select async sessions and get their "fake" state from chat queue
            QueueDetails = sessions.ToArray();
            // Only sessions reported as AsyncMessageQueued are refreshed from SessionCache;
            // sessions in every other state keep the state the data layer supplied.
            foreach (var session in QueueDetails.Where(s => s.SessionState == Chime.Enums.SessionState.AsyncMessageQueued))
            {
                var state = SessionCache.Instance.GetSessionState(session.QueueId, session.id);
                // If the cache has no state for the session, SessionState and the state string
                // both stay as supplied. When one is updated, the other must be set to match.
                if(state.HasValue)
                {
                    session.SessionState = state.Value;
                    session.state = state.Value.ToString();
                }
            }
            success = true;
        }
    }
}
