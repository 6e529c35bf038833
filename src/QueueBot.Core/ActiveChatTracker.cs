/*
 * Keeps a live set of the chat sessions one expert is active in, stored as the keys of a
 * concurrent dictionary. Update routes each change event by its reason: Answered and Requeue add a
 * session, while End, Reject and TimeoutTransfer remove one. SetCount trims the set down to a
 * size, and RemoveAllForQueue drops every session of one queue. Adding and removing build a fresh
 * ExpertActiveSession from the event's session ID, queue ID and timestamp, so whether a removal
 * finds its entry depends on how that type defines equality.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using log4net;
using QueueBot.Interfaces;

namespace QueueBot.Core
{
    public class ActiveChatTracker
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private IExpert Expert { get; }

        public int Count => ActiveSessions.Count;

        public List<ExpertActiveSession> Sessions => ActiveSessions.Keys.ToList();

        /// <summary>
        /// Only the keys matter here; the byte value is always 0, which makes the dictionary act as
        /// a thread-safe set.
        /// </summary>
        private ConcurrentDictionary<ExpertActiveSession, byte> ActiveSessions { get; } = new ConcurrentDictionary<ExpertActiveSession, byte>();

        public ActiveChatTracker(IExpert expert)
        {
            Expert = expert;
        }

        public void SetCount(int count)
        {
            while (Count > count)
            {
                // Sorting newest-first and taking Last picks the oldest timestamp. With sessions
                // at 10:00, 10:05 and 10:10 and count 1, the loop removes 10:00 and then 10:05.
                var session = ActiveSessions.Keys.OrderByDescending(c => c.TimestampUTC).Last();
                ActiveSessions.TryRemove(session, out _);
            }
        }

        public void Update(ExpertConcurrentSeekerChangedEventArgs e)
        {
            switch (e.Reason)
            {
                case ConcurrentChatChangeReason.Answered:
                case ConcurrentChatChangeReason.Requeue:
                    AddSession(e);
                    break;
                case ConcurrentChatChangeReason.End:
                case ConcurrentChatChangeReason.Reject:
                case ConcurrentChatChangeReason.TimeoutTransfer:
                    RemoveSession(e);
                    break;
                default:
                    // Any reason not listed above is rejected, so a new enum value must be routed
                    // here explicitly.
                    throw new ArgumentOutOfRangeException(nameof(e.Reason), e.Reason,
                        $"Invalid ConcurrentChatChangeReason value {e.Reason}");
            }
        }

        private void AddSession(ExpertConcurrentSeekerChangedEventArgs e)
        {
            // TryAdd returns false when an equal key already exists, and that case is only logged
            // as a warning.
            if (ActiveSessions.TryAdd(new ExpertActiveSession(e.SessionId, e.SourceQueueId, e.TimestampUtc), 0))
                Log.Info(
                    $"Expert {Expert.ID} {Expert.ExpertDN} ({Expert.Uri}) added to chat session {e.SessionId} in queue {e.SourceQueueId} because {e.Reason}");
            else
                Log.Warn(
                    $"Expert {Expert.ID} {Expert.ExpertDN} ({Expert.Uri}) already active in chat session {e.SessionId} in queue {e.SourceQueueId} - Reason={e.Reason}");
        }

        private void RemoveSession(ExpertConcurrentSeekerChangedEventArgs e)
        {
            if (ActiveSessions.TryRemove(new ExpertActiveSession(e.SessionId, e.SourceQueueId, e.TimestampUtc), out _))
                Log.Info(
                    $"Expert {Expert.ID} {Expert.ExpertDN} ({Expert.Uri}) removed from chat session {e.SessionId} in queue {e.SourceQueueId} because {e.Reason}");
            else
                Log.Warn(
                    $"Expert {Expert.ID} {Expert.ExpertDN} ({Expert.Uri}) already removed from chat session {e.SessionId} in queue {e.SourceQueueId} - Reason={e.Reason}");
        }

        public void RemoveAllForQueue(int queueID)
        {
            // ToList takes a snapshot first, so removing entries does not disturb the filtering
            // query.
            foreach (var session in ActiveSessions.Keys.Where(k => k.QueueID == queueID).ToList())
            {
                ActiveSessions.TryRemove(session, out _);
            }
        }
    }
}
