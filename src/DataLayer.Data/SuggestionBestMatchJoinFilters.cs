/*
 * Where filters and a join over the rows that link suggestions to a queue's best-match entries.
 * They chain like the other query filters and run only when the query is enumerated.
 */
using System.Data.Linq.SqlClient;
using System.Linq;

namespace DataLayer.Data
{
    public static class SuggestionBestMatchJoinFilters
    {

        public static IQueryable<SuggestionBestMatchJoin> ForBestMatchTagAndQueue(this IQueryable<SuggestionBestMatchJoin> suggestionsBestMatchJoins, 
            int bestMatchId, int queueId)
        {
            // This method checks the queue on the suggestion, while InQueue below checks the queue
            // on the best-match join; the two agree only when both sides point at the same queue.
            return suggestionsBestMatchJoins.Where(sbmj => sbmj.QueueBestMatchJoin.BestMatchID == bestMatchId && sbmj.Suggestion.QueueID == queueId);
        }
        public static IQueryable<SuggestionBestMatchJoin> ForBestMatchTag(this IQueryable<SuggestionBestMatchJoin> suggestionsBestMatchJoins, int bestMatchId)
        {
            return suggestionsBestMatchJoins.Where(sbmj => sbmj.QueueBestMatchJoin.BestMatchID == bestMatchId);
        }

        public static IQueryable<SuggestionBestMatchJoin> ForQueueBestMatchJoin(this IQueryable<SuggestionBestMatchJoin> suggestionsBestMatchJoins,
            int queueBestMatchJoinId)
        {
            return suggestionsBestMatchJoins.Where(sbmj => sbmj.QueueBestMatchID == queueBestMatchJoinId);
        }

        public static IQueryable<SuggestionBestMatchJoin> ForSuggestion(this IQueryable<SuggestionBestMatchJoin> suggestionsBestMatchJoins, 
            int suggestionID)
        {
            return suggestionsBestMatchJoins.Where(sbmj => sbmj.SuggestionID == suggestionID);
        }

        public static IQueryable<SuggestionBestMatchJoin> InQueue(this IQueryable<SuggestionBestMatchJoin> suggestionsBestMatchJoins, int queueId)
        {
            return suggestionsBestMatchJoins.Where(sbmj => sbmj.QueueBestMatchJoin.QueueID == queueId);
        }

        public static IQueryable<Suggestion> JoinSuggestions(this IQueryable<SuggestionBestMatchJoin> suggestionBestMatchJoins, IQueryable<Suggestion> suggestions)
        {
            // An inner join that yields the suggestion from each matching link row, so a
            // suggestion linked to two best-match entries appears twice and one with no link is
            // dropped.
            return suggestionBestMatchJoins.Join(suggestions, join => join.SuggestionID, suggestion => suggestion.SuggestionID, (join, suggestion) => suggestion);
        }
        
    }
}
