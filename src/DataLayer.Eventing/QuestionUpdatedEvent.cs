namespace DataLayer.Eventing
{
    /// <summary>
    /// Posted when a session's question was changed.
    /// </summary>
    public class QuestionUpdatedEvent
    {
        public QuestionUpdatedEvent(int queueId, int sessionId, string question)
        {
            QueueId = queueId;
            SessionId = sessionId;
            Question = question;
        }

        public int QueueId { get; }
        public int SessionId { get; }
        public string Question { get; }
    }
}
