/*
 * Copies a QnA knowledge base row, with its connection details and the queues it is joined to,
 * into a plain object. The parameterless constructor leaves every property at its default, so
 * InQueues is null there.
 */
namespace DataLayer.DTOs
{
    using System;
    using System.Linq;
    using Admin;
    using Data;

    public class QnAKnowledgeBaseInfo
    {
        public QnAKnowledgeBaseInfo() { }

        public QnAKnowledgeBaseInfo(QnAKnowledgeBase qnA)
        {
            this.Id = qnA.Id;
            this.KnowledgeBaseName = qnA.KnowledgeBaseName;
            this.KnowledgeBaseId = qnA.KnowledgeBaseId;
            // EndpointKey and HostUrl are copied exactly as stored, with no conversion.
            this.EndpointKey = qnA.EndpointKey;
            this.HostUrl = qnA.HostUrl;
            this.DisplayName = qnA.DisplayName;
            this.Description = qnA.Description;
            this.IsArchived = qnA.IsArchived;
            this.CreatedUTC = qnA.CreatedUTC;
            // One QueueNameId per queue join row; a knowledge base in no queue gets an empty
            // array.
            this.InQueues = qnA.QueueKnowledgeBaseJoins.Select(qkbj => new QueueNameId(qkbj)).ToArray();
        }

        public int Id { get; set; }
        public string KnowledgeBaseName { get; set; }
        public string KnowledgeBaseId { get; set; }
        public string EndpointKey { get; set; }
        public string HostUrl { get; set; }
        public string DisplayName { get; set; }
        public string Description { get; set; }
        public bool IsArchived { get; set; }
        public DateTime CreatedUTC { get; set; }

        public QueueNameId[] InQueues { get; set; }
    }
}
