/*
 * Maps a dbo.QnAKnowledgeBases row: an external knowledge base's identifier, names, endpoint key,
 * host URL, creation time and archive flag. It also holds the join rows that link the knowledge
 * base to queues.
 */
using System;
using System.Data.Linq;
using System.Data.Linq.Mapping;

namespace DataLayer.Data
{
    [Table(Name = "dbo.QnAKnowledgeBases")]
    public partial class QnAKnowledgeBase
    {
        private EntitySet<QueueKnowledgeBaseJoin> _QueueKnowledgeBaseJoins;

        public QnAKnowledgeBase()
        {
            // Adding a join row sets its QnAKnowledgeBase to this instance; removing it sets that
            // property to null.
            _QueueKnowledgeBaseJoins = new EntitySet<QueueKnowledgeBaseJoin>(e => e.QnAKnowledgeBase = this, e => e.QnAKnowledgeBase = null);
        }

        /// <summary>
        /// Id is the database identity used for joins. KnowledgeBaseId below is a separate required
        /// text value.
        /// </summary>
        [Column(IsPrimaryKey = true, IsDbGenerated = true, AutoSync = AutoSync.OnInsert, DbType = "Int NOT NULL IDENTITY")]
        public int Id { get; set; }

        [Column(DbType = "NVarChar(250) NOT NULL", CanBeNull = false)]
        public string KnowledgeBaseId { get; set; }

        [Column(DbType = "NVarChar(250)")]
        public string KnowledgeBaseName { get; set; }

        [Column(DbType = "NVarChar(250)")]
        public string DisplayName { get; set; }

        [Column(DbType = "NVarChar(MAX)")]
        public string Description { get; set; }

        [Column(DbType = "NVarChar(250)")]
        public string EndpointKey { get; set; }

        [Column(DbType = "NVarChar(500)")]
        public string HostUrl { get; set; }

        [Column(DbType = "DateTime NOT NULL")]
        public DateTime CreatedUTC { get; set; }

        [Column(DbType = "Bit NOT NULL")]
        public bool IsArchived { get; set; }

        /// <summary>
        /// Matched on this class's integer Id against the join's KnowledgeBaseId member, not
        /// against this class's KnowledgeBaseId string.
        /// </summary>
        [Association(Name = "QnAKnowledgeBase_QueueKnowledgeBaseJoin", Storage = "_QueueKnowledgeBaseJoins", ThisKey = "Id", OtherKey = "KnowledgeBaseId")]
        public EntitySet<QueueKnowledgeBaseJoin> QueueKnowledgeBaseJoins
        {
            get { return _QueueKnowledgeBaseJoins; }
            set { _QueueKnowledgeBaseJoins.Assign(value); }
        }
    }
}
