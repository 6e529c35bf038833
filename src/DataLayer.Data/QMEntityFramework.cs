using System;
using System.Linq;
using System.ComponentModel.DataAnnotations;
using System.Data.Linq;

namespace DataLayer.Data
{
    /// <summary>
    /// Filters on QueueExpert queries. Each one only adds a Where, so they chain in any order and
    /// run in the database.
    /// </summary>
    public static class QueueExpertFilters
    {
        public static IQueryable<QueueExpert> InQueue(this IQueryable<QueueExpert> queueExperts, int queueId)
        {
            return queueExperts.Where(qe => qe.QueueID == queueId);
        }

        public static IQueryable<QueueExpert> InQueues(this IQueryable<QueueExpert> queueExperts, System.Collections.Generic.List<int> queueIds)
        {
            // queueIds is read when the query runs, not when it is built; an empty list matches
            // nothing.
            return queueExperts.Where(qe => queueIds.Contains(qe.QueueID));
        }

        public static IQueryable<QueueExpert> Active(this IQueryable<QueueExpert> queueExperts)
        {
            return queueExperts.Where(qe => !qe.IsArchived);
        }

        public static IQueryable<QueueExpert> WithID(this IQueryable<QueueExpert> queueExperts, int expertID)
        {
            return queueExperts.Where(qe => qe.ExpertID == expertID);
        }

        public static IQueryable<QueueExpert> RWManagers(this IQueryable<QueueExpert> queueExperts)
        {
            return queueExperts.Where(qe => qe.IsManager);
        }

        public static IQueryable<QueueExpert> ROManagers(this IQueryable<QueueExpert> queueExperts)
        {
            // A null ReadOnly counts as not read-only.
            return queueExperts.Where(qe => qe.ReadOnly.GetValueOrDefault());
        }

        public static IQueryable<QueueExpert> TakesChats(this IQueryable<QueueExpert> queueExperts)
        {
            return queueExperts.Where(qe => !qe.DisabledAtStart);
        }

        public static IQueryable<QueueExpert> Since(this IQueryable<QueueExpert> queueExperts, DateTime startDate)
        {
            // Keeps rows not yet removed or removed at or after startDate. A row removed the day
            // before startDate is dropped.
            return queueExperts.Where(qe =>
                qe.RemovedTimestamp == null ||
                (qe.RemovedTimestamp.HasValue && qe.RemovedTimestamp.Value >= startDate));
        }

        public static IQueryable<QueueExpert> PresentAt(this IQueryable<QueueExpert> queueExperts, DateTime time)
        {
            // Both ends are strict: an expert added or removed at exactly time is not counted.
            return queueExperts.Where(qe =>
                qe.AddedTimestamp < time && (qe.RemovedTimestamp == null || qe.RemovedTimestamp > time));
        }

        public static IQueryable<QueueExpert> QueueActive(this IQueryable<QueueExpert> queueExperts)
        {
            // Reads Queue.IsArchived, so the query joins Queues.
            return queueExperts.Where(qe => !qe.Queue.IsArchived);
        }
    }

    public static class SessionFilters
    {
        public static IQueryable<Session> InQueue(this IQueryable<Session> sessions, int queueId)
        {
            return sessions.Where(s => s.QueueID == queueId);
        }

        public static IQueryable<Session> InQueues(this IQueryable<Session> sessions, System.Collections.Generic.List<int> queueIds)
        {
            return sessions.Where(s => queueIds.Contains(s.QueueID));
        }

        public static IQueryable<Session> After(this IQueryable<Session> sessions, DateTime time)
        {
            return sessions.Where(s => s.SessionStartTime >= time);
        }

        public static IQueryable<Session> WithExpert(this IQueryable<Session> sessions, int expertId)
        {
            // A SessionExpert row with Participated false does not count.
            return sessions.Where(
                s => s.SessionExperts.Any(se => se.ExpertID == expertId && se.Participated));
        }

        public static IQueryable<Session> WasAnswered(this IQueryable<Session> sessions)
        {
            return sessions.Where(
                s => s.SessionExperts.Any(se => se.Participated));
        }

        public static IQueryable<Session> WithSeeker(this IQueryable<Session> sessions, int seekerID)
        {
            return sessions.Where(s => s.SeekerID == seekerID);
        }

        public static IQueryable<Session> Between(this IQueryable<Session> sessions, DateTime startTime, DateTime endTime)
        {
            // Equal bounds are allowed, and both ends are inclusive.
            if (startTime > endTime)
            {
                throw new InvalidOperationException("invalid time interval - startTime is after endTime!");
            }

            return sessions.Where(s => s.SessionStartTime >= startTime && s.SessionStartTime <= endTime);
        }

        public static IQueryable<Session> WithState(this IQueryable<Session> sessions, params int[] states)
        {
            // Calling with no states matches nothing.
            return sessions.Where(s => states.Contains(s.SeekerStatus));
        }

        public static IQueryable<Session> WithStateConnected(this IQueryable<Session> sessions)
        {
            // Connected sessions whose ConnectedTime is still null.
            return sessions.Where(s => s.SeekerStatus == (int)Chime.Enums.SessionState.Connected
                && s.ConnectedTime == null);
        }

        public static IQueryable<Session> WithRating(this IQueryable<Session> sessions)
        {
            return sessions.Where(s => s.Rating != null);
        }
    }
}
