/*
 * Where filters over suggestions and suggestion votes, plus priority lookups built by chaining
 * them. HighestPriority keeps unarchived suggestions in one queue and takes the largest Priority,
 * and HighestPriorityUntagged first drops tagged suggestions.
 */
using System;
using System.Linq;

namespace DataLayer.Data
{
    public static class SuggestionFilters
    {
        public static IQueryable<Suggestion> InQueue(this IQueryable<Suggestion> suggestions, int queueId)
        {
            return suggestions.Where(s => s.QueueID == queueId);
        }

        public static IQueryable<Suggestion> WithoutBestMatchTag(this IQueryable<Suggestion> suggestions)
        {
            // A suggestion counts as untagged when it has no best-match join rows at all.
            return suggestions.Where(s => !s.SuggestionBestMatchJoins.Any());
        }

        public static IQueryable<Suggestion> UnArchived(this IQueryable<Suggestion> suggestions)
        {
            return suggestions.Where(s => !s.IsArchived);
        }

        /// <summary>
        /// Returns the highest priority of all active, untagged suggestions in a queue.
        /// </summary>
        public static int? HighestPriorityUntagged(this IQueryable<Suggestion> suggestions, int queueId)
        {
            return suggestions.WithoutBestMatchTag().HighestPriority(queueId);
        }

        public static int? HighestPriority(this IQueryable<Suggestion> suggestions, int queueId)
        {
            var activeInQueue = suggestions.UnArchived().InQueue(queueId);
            // Sorting descending and taking the first gives the maximum: priorities 3, 7 and 5 in
            // the queue, plus an archived 9, yield 7. An empty set gives the default of the
            // Priority type.
            return activeInQueue.Select(s => s.Priority).OrderByDescending(x => x).FirstOrDefault();
        }

        public static IQueryable<Suggestion> NotThisSuggestion(this IQueryable<Suggestion> suggestions, Suggestion suggestion)
        {
            return suggestions.Where(s => s.SuggestionID != suggestion.SuggestionID);
        }

        public static IQueryable<SuggestionVote> Between(this IQueryable<SuggestionVote> suggestionVotes,
            DateTime startTime, DateTime endTime)
        {
            // This check runs when the filter is built, before any query runs; equal times are
            // allowed, and both ends of the range are inclusive.
            if (startTime > endTime)
            {
                throw new InvalidOperationException("invalid time interval - startTime is after endTime!");
            }

            return suggestionVotes
                .Where(s => s.VoteDate >= startTime
                            && s.VoteDate <= endTime);
        }

    }
}
