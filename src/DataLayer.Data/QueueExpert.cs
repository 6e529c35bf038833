/*
 * Maps a row of dbo.QueueExperts, which records an expert's membership of a queue. Each row holds
 * a priority, an optional group, manager and read-only flags, an archive flag, and who added or
 * removed the membership and when. Both the Queue and Expert references are two-way: each setter
 * moves the row from the old parent's QueueExperts collection to the new parent's, then copies the
 * parent's key.
 */
using System;
using System.Data.Linq;
using System.Data.Linq.Mapping;

namespace DataLayer.Data
{
    [Table(Name = "dbo.QueueExperts")]
    public partial class QueueExpert
    {
        private EntityRef<Queue> _Queue;
        private EntityRef<Expert> _Expert;

        /// <summary>
        /// The primary key is QueueExpertID rather than ID, and the database fills it in on insert.
        /// </summary>
        [Column(IsPrimaryKey = true, IsDbGenerated = true, AutoSync = AutoSync.OnInsert, DbType = "Int NOT NULL IDENTITY")]
        public int QueueExpertID { get; set; }

        [Column(DbType = "Int NOT NULL")]
        public int QueueID { get; set; }

        [Column(DbType = "Int NOT NULL")]
        public int ExpertID { get; set; }

        /// <summary>
        /// This value is nullable and has no association here; QueueGroup has a GroupID key of the
        /// same type.
        /// </summary>
        [Column(DbType = "Int")]
        public int? GroupID { get; set; }

        [Column(DbType = "Int NOT NULL")]
        public int Priority { get; set; }

        [Column(DbType = "Bit NOT NULL")]
        public bool IsManager { get; set; }

        /// <summary>
        /// This is a nullable bit, so callers see null as a state separate from false.
        /// </summary>
        [Column(DbType = "Bit")]
        public bool? ReadOnly { get; set; }

        [Column(DbType = "Bit NOT NULL")]
        public bool IsArchived { get; set; }

        [Column(DbType = "Bit NOT NULL")]
        public bool DisabledAtStart { get; set; }

        [Column(DbType = "Int")]
        public int? AddedById { get; set; }

        [Column(DbType = "DateTime NOT NULL")]
        public DateTime AddedTimestamp { get; set; }

        /// <summary>
        /// RemovedById and RemovedTimestamp are both nullable while AddedTimestamp is required, and
        /// nothing here makes the two removal fields be set together.
        /// </summary>
        [Column(DbType = "Int")]
        public int? RemovedById { get; set; }

        [Column(DbType = "DateTime")]
        public DateTime? RemovedTimestamp { get; set; }

        [Association(Name = "Queue_QueueExpert", Storage = "_Queue", ThisKey = "QueueID", OtherKey = "QueueID", IsForeignKey = true)]
        public Queue Queue
        {
            get { return _Queue.Entity; }
            set
            {
                var previous = _Queue.Entity;
                // Setting the same queue that is already loaded returns early, so the QueueExperts
                // collections are not changed.
                if (previous == value && _Queue.HasLoadedOrAssignedValue)
                    return;
                _Queue.Entity = null;
                if (previous != null)
                    previous.QueueExperts.Remove(this);
                _Queue.Entity = value;
                if (value != null)
                    value.QueueExperts.Add(this);
                QueueID = value != null ? value.QueueID : default(int);
            }
        }

        [Association(Name = "Expert_QueueExpert", Storage = "_Expert", ThisKey = "ExpertID", OtherKey = "ExpertID", IsForeignKey = true)]
        public Expert Expert
        {
            get { return _Expert.Entity; }
            set
            {
                var previous = _Expert.Entity;
                if (previous == value && _Expert.HasLoadedOrAssignedValue)
                    return;
                // The reference is cleared before the old expert's collection changes; then the
                // new expert's collection gains this row and ExpertID follows, so clearing Expert
                // leaves ExpertID at 0.
                _Expert.Entity = null;
                if (previous != null)
                    previous.QueueExperts.Remove(this);
                _Expert.Entity = value;
                if (value != null)
                    value.QueueExperts.Add(this);
                ExpertID = value != null ? value.ExpertID : default(int);
            }
        }
    }
}
