/*
 * Flattens a queue-to-knowledge-base join row into its ids plus the knowledge base's name.
 */
namespace DataLayer.DTOs
{
    using Data;

    public class QueueKnowledgebaseJoinsInfo
    {
        public QueueKnowledgebaseJoinsInfo() { }
        
        public QueueKnowledgebaseJoinsInfo(QueueKnowledgeBaseJoin join)
        {
            this.Id = join.Id;
            this.KnowledgeBaseId = join.KnowledgeBaseId;
            this.QueueId = join.QueueId;
            // Read through the QnAKnowledgeBase navigation property, so a join whose knowledge
            // base is not reachable throws NullReferenceException here.
            this.KnowledgeBaseName = join.QnAKnowledgeBase.KnowledgeBaseName;
        }

        public int Id { get; set; }
        public int QueueId { get; set; }
        public int KnowledgeBaseId { get; set; }
        public string KnowledgeBaseName { get; set; }
    }
}
