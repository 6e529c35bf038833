/*
 * Maps a dbo.Interviews row for one queue, with its root node name, a timeout setting and its
 * InterviewNode children.
 */
using System.Data.Linq;
using System.Data.Linq.Mapping;

namespace DataLayer.Data
{
    [Table(Name = "dbo.Interviews")]
    public partial class Interview
    {
        private EntitySet<InterviewNode> _InterviewNodes;

        /// <summary>
        /// The add callback assigns the node's Interview, and that setter also writes the node's
        /// InterviewID. The remove callback assigns null.
        /// </summary>
        public Interview()
        {
            _InterviewNodes = new EntitySet<InterviewNode>(e => e.Interview = this, e => e.Interview = null);
        }

        [Column(IsPrimaryKey = true, IsDbGenerated = true, AutoSync = AutoSync.OnInsert, DbType = "Int NOT NULL IDENTITY")]
        public int InterviewID { get; set; }

        [Column(DbType = "Int NOT NULL")]
        public int QueueID { get; set; }

        [Column(DbType = "NVarChar(250)")]
        public string RootNode { get; set; }

        [Column(DbType = "NVarChar(MAX)")]
        public string Description { get; set; }

        [Column(DbType = "Int NOT NULL")]
        public int TimeoutAction { get; set; }

        [Column(DbType = "Int NOT NULL")]
        public int TimeoutSeconds { get; set; }

        /// <summary>
        /// Matched on InterviewID. Each node's own InterviewID column is the persisted link.
        /// </summary>
        [Association(Name = "Interview_InterviewNode", Storage = "_InterviewNodes", ThisKey = "InterviewID", OtherKey = "InterviewID")]
        public EntitySet<InterviewNode> InterviewNodes
        {
            get { return _InterviewNodes; }
            set { _InterviewNodes.Assign(value); }
        }
    }
}
