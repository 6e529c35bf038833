/*
 * Maps a dbo.InterviewNodes row that belongs to one Interview. The Interview setter keeps the
 * reference, the interview's InterviewNodes set and InterviewID in agreement.
 */
using System.Data.Linq;
using System.Data.Linq.Mapping;

namespace DataLayer.Data
{
    [Table(Name = "dbo.InterviewNodes")]
    public partial class InterviewNode
    {
        private EntityRef<Interview> _Interview;

        [Column(IsPrimaryKey = true, IsDbGenerated = true, AutoSync = AutoSync.OnInsert, DbType = "Int NOT NULL IDENTITY")]
        public int InterviewNodeID { get; set; }

        [Column(DbType = "Int NOT NULL")]
        public int InterviewID { get; set; }

        [Column(DbType = "NVarChar(250)")]
        public string Name { get; set; }

        [Column(DbType = "NVarChar(MAX)")]
        public string CardBody { get; set; }

        [Column(DbType = "NVarChar(MAX)")]
        public string Choices { get; set; }

        [Column(DbType = "Int NOT NULL")]
        public int ChoiceStyle { get; set; }

        [Column(DbType = "NVarChar(250)")]
        public string SubmitLabel { get; set; }

        [Association(Name = "Interview_InterviewNode", Storage = "_Interview", ThisKey = "InterviewID", OtherKey = "InterviewID", IsForeignKey = true)]
        public Interview Interview
        {
            get { return _Interview.Entity; }
            // Two-sided setter: the node leaves the old interview's InterviewNodes and joins the
            // new one's. Those sets call back into this setter. Because the reference is nulled
            // before Remove and set before Add, each callback finds the value already stored and
            // returns at the guard.
            set
            {
                var previous = _Interview.Entity;
                if (previous == value && _Interview.HasLoadedOrAssignedValue)
                    return;
                _Interview.Entity = null;
                if (previous != null)
                    previous.InterviewNodes.Remove(this);
                _Interview.Entity = value;
                if (value != null)
                    value.InterviewNodes.Add(this);
                // Assigning null stores InterviewID 0, because the column does not allow null.
                InterviewID = value != null ? value.InterviewID : default(int);
            }
        }
    }
}
