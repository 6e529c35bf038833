/*
 * Maps a tag of dbo.SessionTags that belongs to one queue and links to sessions through
 * SessionTagJoin rows. Its Queue setter keeps the queue's SessionTags collection and QueueID in
 * step. Its SessionTagJoins set calls back into SessionTagJoin.SessionTag, so adding or removing a
 * join updates that join's reference and key.
 */
using System.Data.Linq;
using System.Data.Linq.Mapping;

namespace DataLayer.Data
{
    [Table(Name = "dbo.SessionTags")]
    public partial class SessionTag
    {
        private EntityRef<Queue> _Queue;
        private EntitySet<SessionTagJoin> _SessionTagJoins;

        public SessionTag()
        {
            // Adding a join runs its SessionTag setter with this tag, which sets the join's
            // SessionTagID to this tag's SessionTagID. Removing a join sets it to null, and its
            // SessionTagID to 0.
            _SessionTagJoins = new EntitySet<SessionTagJoin>(e => e.SessionTag = this, e => e.SessionTag = null);
        }

        [Column(IsPrimaryKey = true, IsDbGenerated = true, AutoSync = AutoSync.OnInsert, DbType = "Int NOT NULL IDENTITY")]
        public int SessionTagID { get; set; }

        [Column(DbType = "Int NOT NULL")]
        public int QueueID { get; set; }

        /// <summary>
        /// Tag text is required, up to 250 characters.
        /// </summary>
        [Column(DbType = "NVarChar(250) NOT NULL", CanBeNull = false)]
        public string Tag { get; set; }

        [Association(Name = "Queue_SessionTag", Storage = "_Queue", ThisKey = "QueueID", OtherKey = "QueueID", IsForeignKey = true)]
        public Queue Queue
        {
            get { return _Queue.Entity; }
            set
            {
                var previous = _Queue.Entity;
                // Returns on the same queue once it is loaded or assigned, which stops the
                // re-entry from Queue.SessionTags.Add.
                if (previous == value && _Queue.HasLoadedOrAssignedValue)
                    return;
                // Cleared before Remove so a re-entrant null assignment returns at the guard.
                _Queue.Entity = null;
                if (previous != null)
                    previous.SessionTags.Remove(this);
                _Queue.Entity = value;
                if (value != null)
                    value.SessionTags.Add(this);
                // A queue with QueueID 3 gives QueueID 3, and null gives 0.
                QueueID = value != null ? value.QueueID : default(int);
            }
        }

        [Association(Name = "SessionTag_SessionTagJoin", Storage = "_SessionTagJoins", ThisKey = "SessionTagID", OtherKey = "SessionTagID")]
        public EntitySet<SessionTagJoin> SessionTagJoins
        {
            get { return _SessionTagJoins; }
            // Assign swaps the contents and keeps this set with its callbacks.
            set { _SessionTagJoins.Assign(value); }
        }
    }
}
