/*
 * Maps a row of dbo.QueueKnowledgeBaseJoins that links a queue to a QnA knowledge base. The two
 * references behave differently. Setting Queue only updates QueueId, while setting
 * QnAKnowledgeBase also moves this row between the old and new knowledge base's
 * QueueKnowledgeBaseJoins collections.
 */
using System.Data.Linq;
using System.Data.Linq.Mapping;

namespace DataLayer.Data
{
    [Table(Name = "dbo.QueueKnowledgeBaseJoins")]
    public partial class QueueKnowledgeBaseJoin
    {
        private EntityRef<Queue> _Queue;
        private EntityRef<QnAKnowledgeBase> _QnAKnowledgeBase;

        [Column(IsPrimaryKey = true, IsDbGenerated = true, AutoSync = AutoSync.OnInsert, DbType = "Int NOT NULL IDENTITY")]
        public int Id { get; set; }

        [Column(DbType = "Int NOT NULL")]
        public int QueueId { get; set; }

        /// <summary>
        /// The association below joins this to QnAKnowledgeBase.Id.
        /// </summary>
        [Column(DbType = "Int NOT NULL")]
        public int KnowledgeBaseId { get; set; }

        [Association(Name = "Queue_QueueKnowledgeBaseJoin", Storage = "_Queue", ThisKey = "QueueId", OtherKey = "QueueID", IsForeignKey = true)]
        public Queue Queue
        {
            get { return _Queue.Entity; }
            set
            {
                // Reassigning the same loaded queue returns at once and leaves QueueId unchanged.
                if (_Queue.Entity == value && _Queue.HasLoadedOrAssignedValue)
                    return;
                _Queue.Entity = value;
                QueueId = value != null ? value.QueueID : default(int);
            }
        }

        [Association(Name = "QnAKnowledgeBase_QueueKnowledgeBaseJoin", Storage = "_QnAKnowledgeBase", ThisKey = "KnowledgeBaseId", OtherKey = "Id", IsForeignKey = true)]
        public QnAKnowledgeBase QnAKnowledgeBase
        {
            get { return _QnAKnowledgeBase.Entity; }
            set
            {
                var previous = _QnAKnowledgeBase.Entity;
                if (previous == value && _QnAKnowledgeBase.HasLoadedOrAssignedValue)
                    return;
                // For example, switching from knowledge base A to B removes this row from A's
                // QueueKnowledgeBaseJoins, adds it to B's and sets KnowledgeBaseId to B's Id;
                // setting null only removes the row and sets the key to 0.
                _QnAKnowledgeBase.Entity = null;
                if (previous != null)
                    previous.QueueKnowledgeBaseJoins.Remove(this);
                _QnAKnowledgeBase.Entity = value;
                if (value != null)
                    value.QueueKnowledgeBaseJoins.Add(this);
                KnowledgeBaseId = value != null ? value.Id : default(int);
            }
        }
    }
}
