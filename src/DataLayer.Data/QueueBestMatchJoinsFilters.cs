using System.Linq;

namespace DataLayer.Data
{
    /// <summary>Query filters over <see cref="QueueBestMatchJoin"/> (a queue's routing tags).</summary>
    public static class QueueBestMatchJoinsFilters
    {
        /// <summary>
        /// These filters stay IQueryable, so they compose and translate to SQL.
        /// ForQueue(q).ForBestMatchTag(b) matches ForQueueAndBestMatchTag(q, b).
        /// </summary>
        public static IQueryable<QueueBestMatchJoin> ForQueue(this IQueryable<QueueBestMatchJoin> queueBestMatchJoins, int queueId)
        {
            return queueBestMatchJoins.Where(qbmj => qbmj.QueueID == queueId);
        }

        public static IQueryable<QueueBestMatchJoin> ForBestMatchTag(this IQueryable<QueueBestMatchJoin> queueBestMatchJoins, int bestMatchId)
        {
            return queueBestMatchJoins.Where(qbmj => qbmj.BestMatchID == bestMatchId);
        }

        public static IQueryable<QueueBestMatchJoin> ForQueueAndBestMatchTag(this IQueryable<QueueBestMatchJoin> queueBestMatchJoins, int queueId, int bestMatchId)
        {
            return queueBestMatchJoins.Where(qbmj => qbmj.QueueID == queueId && qbmj.BestMatchID == bestMatchId);
        }

        /// <summary>The highest sort order among the queue's routing tags, or null when the queue has none.</summary>
        public static int? HighestSortOrder(this IQueryable<QueueBestMatchJoin> queueBestMatchJoins, int queueId)
        {
            // The cast to int? makes Max return null on an empty set instead of throwing. For
            // example, sort orders 1, 4 and 2 give 4.
            return queueBestMatchJoins.ForQueue(queueId).Max(qbmj => (int?)qbmj.SortOrder);
        }
    }
}
