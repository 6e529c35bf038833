/*
 * Flattens a suggestion record into its queue's id and name plus the suggestion's id and title,
 * for dashboard queries.
 */
using DataLayer.Data;

namespace DataLayer.DTOs.Dashboard
{
    using DataLayer.Data;
    public class QueryQueueSuggestions
    {
        public int QueueId;
        public string QueueName;
        public int? BestMatchId;
        public int SuggestionId;
        public string SuggestionTitle;

        /// <summary>
        /// Reads the suggestion's Queue navigation object, so it must be loaded; BestMatchId is not
        /// set here and stays null.
        /// </summary>
        public QueryQueueSuggestions(Suggestion dbSuggestion)
        {
            QueueId = dbSuggestion.Queue.QueueID;
            QueueName = dbSuggestion.Queue.Name;
            SuggestionId = dbSuggestion.SuggestionID;
            SuggestionTitle = dbSuggestion.Name;
        }
    }
}
