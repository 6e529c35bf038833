/*
 * Holds a queue's ID and name, taken from a queue or from any of three join records. The
 * properties are get-only, so they are set only in constructors.
 */
using DataLayer.Data;

namespace DataLayer.DTOs.Admin
{
    using DataLayer.Data;
    public class QueueNameId
    {
        public int QueueId { get; }

        public string Name { get; }

        public QueueNameId(QueueExpert qe)
        {
            QueueId = qe.QueueID;
            Name = qe.Queue.Name;
        }

        public QueueNameId(Queue q)
        {
            QueueId = q.QueueID;
            Name = q.Name;
        }

        public QueueNameId(QueueBot qb)
        {
            QueueId = qb.QueueId;
            Name = qb.Queue.Name;
        }

        /// <summary>
        /// Leaves QueueId at 0 and Name null.
        /// </summary>
        public QueueNameId()
        {
        }

        public QueueNameId(QueueKnowledgeBaseJoin qkbj)
        {
            QueueId = qkbj.QueueId;
            Name = qkbj.Queue.Name;
        }
    }
}
