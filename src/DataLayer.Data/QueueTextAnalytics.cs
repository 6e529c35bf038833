/*
 * Carries a queue's three sentiment-analysis switches as booleans, read from and written back to
 * the queue's TextAnalyticsFlags integer. GetTextAnalyticsForQueue loads the queue through a fresh
 * context and the private constructor decodes its bits; callers then change the properties and
 * call SaveSettings, which encodes them again and submits the queue. Both paths throw
 * ArgumentException when no queue has the ID.
 */
using System;

namespace DataLayer.Data
{
    public class QueueTextAnalytics
    {
        public int QueueId { get; set; }
        public bool EnableSentimentAnalysisForGuestComments { get; set; }
        public bool EnableAfterChatGuestMsgSentiment { get; set; }
        public bool EnableAfterChatAgentMsgSentiment { get; set; }

        private static readonly log4net.ILog Log =
            log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public QueueTextAnalytics()
        {
        }

        private QueueTextAnalytics(Queue queue)
        {
            QueueId = queue.QueueID;
            // Each switch is true when its own bit is set, whatever the other bits hold.
            var flags  = (TextAnalyticsFlags) queue.TextAnalyticsFlags;
            EnableSentimentAnalysisForGuestComments = flags.HasFlag(TextAnalyticsFlags.SentimentOnGuestCommment);
            EnableAfterChatGuestMsgSentiment = flags.HasFlag(TextAnalyticsFlags.AfterChatGuestMsgSentiment);
            EnableAfterChatAgentMsgSentiment = flags.HasFlag(TextAnalyticsFlags.AfterChatAgentMsgSentiment);
        }

        public static QueueTextAnalytics GetTextAnalyticsForQueue(int queueId)
        {
            using (var context = DataExtensions.GetContext())
            {
                var queue = context.GetQueue(queueId);
                if (queue == null)
                {
                    throw new ArgumentException($"No queue with ID {queueId}", nameof(queueId));
                }

                return new QueueTextAnalytics(queue);
            }
        }

        /// <summary>
        /// Saves the text analytics settings to the database
        /// </summary>
        public void SaveSettings()
        {
            // Starting from None and OR-ing in each enabled flag means that, with guest comments
            // and agent messages on and guest messages off, the result is SentimentOnGuestCommment
            // | AfterChatAgentMsgSentiment.
            var flags = TextAnalyticsFlags.None;
            if (EnableSentimentAnalysisForGuestComments)
            {
                flags |= TextAnalyticsFlags.SentimentOnGuestCommment;
            }

            if (EnableAfterChatGuestMsgSentiment)
            {
                flags |= TextAnalyticsFlags.AfterChatGuestMsgSentiment;
            }

            if (EnableAfterChatAgentMsgSentiment)
            {
                flags |= TextAnalyticsFlags.AfterChatAgentMsgSentiment;
            }

            using (var context = DataExtensions.GetContext())
            {
                var queue = context.GetQueue(QueueId);
                if (queue == null)
                {
                    throw new ArgumentException($"No queue with ID {QueueId}", nameof(QueueId));
                }

                // The whole integer is replaced, so any bits beyond these three are cleared; the
                // info log line runs only if SubmitChanges does not throw.
                queue.TextAnalyticsFlags = (int) flags;
                context.SubmitChanges();
                Log.Info($"Setting Text Analytics settings for queue {QueueId} to {flags}");
            }
        }
    }
}
