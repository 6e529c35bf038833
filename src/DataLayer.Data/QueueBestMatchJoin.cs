/*
 * Maps a row of dbo.QueueBestMatchJoins that links a Queue to a BestMatch with an integer
 * SortOrder. Both references are two-way. Each setter moves this row from the old parent's
 * QueueBestMatchJoins collection to the new parent's collection, then copies that parent's key
 * into QueueID or BestMatchID.
 */
using System.Data.Linq;
using System.Data.Linq.Mapping;

namespace DataLayer.Data
{
    [Table(Name = "dbo.QueueBestMatchJoins")]
    public partial class QueueBestMatchJoin
    {
        private EntityRef<Queue> _Queue;
        private EntityRef<BestMatch> _BestMatch;

        /// <summary>
        /// The database assigns this identity, and AutoSync reads it back on insert, so a new row
        /// holds 0 until it is inserted.
        /// </summary>
        [Column(IsPrimaryKey = true, IsDbGenerated = true, AutoSync = AutoSync.OnInsert, DbType = "Int NOT NULL IDENTITY")]
        public int ID { get; set; }

        [Column(DbType = "Int NOT NULL")]
        public int QueueID { get; set; }

        [Column(DbType = "Int NOT NULL")]
        public int BestMatchID { get; set; }

        /// <summary>
        /// HighestSortOrder in QueueBestMatchJoinsFilters takes the maximum of this column across a
        /// queue's rows.
        /// </summary>
        [Column(DbType = "Int NOT NULL")]
        public int SortOrder { get; set; }

        [Association(Name = "Queue_QueueBestMatchJoin", Storage = "_Queue", ThisKey = "QueueID", OtherKey = "QueueID", IsForeignKey = true)]
        public Queue Queue
        {
            get { return _Queue.Entity; }
            set
            {
                var previous = _Queue.Entity;
                // Setting the same queue that is already loaded is a no-op, so the row is not
                // removed and added again.
                if (previous == value && _Queue.HasLoadedOrAssignedValue)
                    return;
                _Queue.Entity = null;
                if (previous != null)
                    previous.QueueBestMatchJoins.Remove(this);
                _Queue.Entity = value;
                if (value != null)
                    value.QueueBestMatchJoins.Add(this);
                QueueID = value != null ? value.QueueID : default(int);
            }
        }

        [Association(Name = "BestMatch_QueueBestMatchJoin", Storage = "_BestMatch", ThisKey = "BestMatchID", OtherKey = "BestMatchID", IsForeignKey = true)]
        public BestMatch BestMatch
        {
            get { return _BestMatch.Entity; }
            set
            {
                var previous = _BestMatch.Entity;
                if (previous == value && _BestMatch.HasLoadedOrAssignedValue)
                    return;
                // For example, moving from BestMatch A to B clears the reference, removes this row
                // from A's collection, adds it to B's collection and sets BestMatchID to B's key.
                _BestMatch.Entity = null;
                if (previous != null)
                    previous.QueueBestMatchJoins.Remove(this);
                _BestMatch.Entity = value;
                if (value != null)
                    value.QueueBestMatchJoins.Add(this);
                BestMatchID = value != null ? value.BestMatchID : default(int);
            }
        }
    }
}
