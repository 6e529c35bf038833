/*
 * Flattens a queue-to-best-match join row into the queue's id and name plus the best-match id and
 * text, for dashboard queries.
 */
using DataLayer.Data;

namespace DataLayer.DTOs.Dashboard
{
    public class QueryQueueRoutingTag
    {
        public int QueueId;
        public string QueueName;
        public int BestMatchId;
        public string BestMatchTagText;

        /// <summary>
        /// Reads the Queue and BestMatch navigation objects, so both must be loaded on the join
        /// row.
        /// </summary>
        public QueryQueueRoutingTag(QueueBestMatchJoin dbQueueBestMatchJoin)
        {
            QueueId = dbQueueBestMatchJoin.Queue.QueueID;
            QueueName = dbQueueBestMatchJoin.Queue.Name;
            BestMatchId = dbQueueBestMatchJoin.BestMatchID;
            BestMatchTagText = dbQueueBestMatchJoin.BestMatch.Text;
        }
    }
}
