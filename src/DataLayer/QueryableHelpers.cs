/*
 * Builds query projections and filters over sessions. GetTempDetails shapes each session into a
 * SessionDetailsTemp row, and FilterState narrows a session query by mapping a SessionStateFilter
 * onto SeekerStatus codes, in some cases combined with whether ConnectedTime is set. Both take and
 * return IQueryable, so they compose into one query that the provider runs only when it is
 * enumerated.
 */
using DataLayer.DTOs;
using System.Linq;
using System.Linq.Expressions;
using DataLayer.Data;

namespace DataLayer
{
    public static class QueryableHelpers
    {
        public static IQueryable<SessionDetailsTemp> GetTempDetails(this IQueryable<Session> sessions)
        {
            // Only experts with Participated set are counted: sessionExpert is the first one's
            // name joined as "FirstName LastName", SessionExperts holds all their names, and
            // SessionExpertID is the first one's ID, or the type's default when none took part.
            return sessions.Select(s => new SessionDetailsTemp
            {
                SeekerStatus = s.SeekerStatus,
                ConnectedTime = s.ConnectedTime,
                WaitTime = s.WaitTime,
                sessionExpert = s.SessionExperts
                    .Where(se => se.Participated)
                    .Select(se => se.Expert.FirstName + " " + se.Expert.LastName)
                    .FirstOrDefault(),
                SessionExperts = s.SessionExperts
                    .Where(se => se.Participated)
                    .Select(se => se.Expert.FirstName + " " + se.Expert.LastName)
                    .ToList(),
                SessionExpertID = s.SessionExperts
                    .Where(se => se.Participated)
                    .Select(se => se.ExpertID)
                    .FirstOrDefault(),
                SessionID = s.SessionID,
                SessionStartTime = s.SessionStartTime,
                seekerName = s.Seeker.GetSeekerName(),
                Question = s.Question.Questions,
                SessionsGUID = s.SessionsGUID,
                SeekerID = s.SeekerID,
                SeekerEmail = s.Seeker.Email,
                metaData = s.MetaData,
                Rating = s.Rating,
                QueueID = s.QueueID,
                SeekerComment = s.Comment,
                GuestCommentSentimentScore = s.GuestCommentSentimentScore,
                GuestAggregateSentimentScore = s.GuestAggregateSentimentScore,
                AgentAggregateSentimentScore = s.AgentAggregateSentimentScore,
                Resolved = s.Resolved,
                Webseeker = s.IsWebSeeker ?? false,
                SessionEndTime = s.SessionEndTime,
                RolledOverTo = s.TransferedToQueueID
            });
        }

        public static IQueryable<Session> FilterState(this IQueryable<Session> sessions, SessionStateFilter filter)
        {
            // Status 0 is split by ConnectedTime: without it the session counts as Connected, with
            // it as Completed alongside status 4.
            switch (filter)
            {
                case SessionStateFilter.All:
                    return sessions;
                case SessionStateFilter.Waiting:
                    // Waiting takes both -1 and -2, so PreChatVirtualAgent sessions are a subset
                    // of it.
                    return sessions.Where(s => s.SeekerStatus == -1 || s.SeekerStatus == -2);
                case SessionStateFilter.Connected:
                    return sessions.Where(s => s.SeekerStatus == 0 && s.ConnectedTime == null);
                case SessionStateFilter.Dropped:
                    return sessions.Where(s => s.SeekerStatus == 1);
                case SessionStateFilter.TimedOut:
                    return sessions.Where(s => s.SeekerStatus == 2);
                case SessionStateFilter.Disconnected:
                    return sessions.Where(s => s.SeekerStatus == 5);
                case SessionStateFilter.Completed:
                    return sessions.Where(s => s.SeekerStatus == 4 || (s.SeekerStatus == 0 && s.ConnectedTime != null));
                case SessionStateFilter.RolledOver:
                    return sessions.Where(s => s.SeekerStatus == 3);
                case SessionStateFilter.QueueUnavailable:
                    return sessions.Where(s => s.SeekerStatus == 6);
                case SessionStateFilter.Deflected:
                    return sessions.Where(s => s.SeekerStatus == 7);
                case SessionStateFilter.PreChatVirtualAgent:
                    return sessions.Where(s => s.SeekerStatus == -2);
                case SessionStateFilter.WaitingConnected:
                    // && binds tighter than ||, so this reads -1, -2, or status 0 without
                    // ConnectedTime, which is the union of Waiting and Connected.
                    return sessions.Where(s => s.SeekerStatus == -1 || s.SeekerStatus == -2 || s.SeekerStatus == 0 && s.ConnectedTime == null);
                case SessionStateFilter.DroppedTimedOut:
                    return sessions.Where(s => s.SeekerStatus == 1 || s.SeekerStatus == 2);
                case SessionStateFilter.ConnectedCompleted:
                    // Takes every status 0 regardless of ConnectedTime, which equals Connected
                    // plus Completed.
                    return sessions.Where(s => s.SeekerStatus == 4 || s.SeekerStatus == 0);
                case SessionStateFilter.AcceptanceRate:
                    // Covers statuses 0, 1, 2 and 4, the codes used by the Connected, Completed,
                    // Dropped and TimedOut filters.
                    return sessions.Where(s => s.SeekerStatus == 1 || s.SeekerStatus == 2 || s.SeekerStatus == 4 || s.SeekerStatus == 0);
                // Any unlisted filter value leaves the query unfiltered, the same as All.
                default:
                    return sessions;
            }
        }
    }
}
