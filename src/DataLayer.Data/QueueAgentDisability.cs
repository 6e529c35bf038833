/*
 * Maps a row of dbo.QueueAgentDisabilities, which records an availability change for an expert on
 * a queue, with an optional second expert stored in ChangedByID. The row links to Expert twice,
 * once through ExpertID and once through ChangedByID, and the two associations are told apart by
 * name. Only the Queue setter updates the parent's collection; the two Expert setters set just
 * their key.
 */
using System;
using System.Data.Linq;
using System.Data.Linq.Mapping;

namespace DataLayer.Data
{
    [Table(Name = "dbo.QueueAgentDisabilities")]
    public partial class QueueAgentDisability
    {
        private EntityRef<Queue> _Queue;
        private EntityRef<Expert> _Expert;
        /// <summary>
        /// This second Expert reference is resolved from the nullable ChangedByID rather than from
        /// ExpertID.
        /// </summary>
        private EntityRef<Expert> _ChangedBy;

        [Column(IsPrimaryKey = true, IsDbGenerated = true, AutoSync = AutoSync.OnInsert, DbType = "Int NOT NULL IDENTITY")]
        public int ID { get; set; }

        [Column(DbType = "Int NOT NULL")]
        public int QueueID { get; set; }

        [Column(DbType = "Int NOT NULL")]
        public int ExpertID { get; set; }

        [Column(DbType = "Bit NOT NULL")]
        public bool BecameAvailable { get; set; }

        [Column(DbType = "Int")]
        public int? ChangedByID { get; set; }

        [Column(DbType = "DateTime NOT NULL")]
        public DateTime Timestamp { get; set; }

        [Association(Name = "Queue_QueueAgentDisability", Storage = "_Queue", ThisKey = "QueueID", OtherKey = "QueueID", IsForeignKey = true)]
        public Queue Queue
        {
            get { return _Queue.Entity; }
            set
            {
                // The old queue is captured before the reference changes, so this row can be
                // removed from that queue's QueueAgentDisabilities.
                var previous = _Queue.Entity;
                if (previous == value && _Queue.HasLoadedOrAssignedValue)
                    return;
                // The reference is cleared before the old collection is touched, so during that
                // step this row points to no queue.
                _Queue.Entity = null;
                if (previous != null)
                    previous.QueueAgentDisabilities.Remove(this);
                _Queue.Entity = value;
                if (value != null)
                    value.QueueAgentDisabilities.Add(this);
                // The key follows the reference, and with no queue it becomes 0.
                QueueID = value != null ? value.QueueID : default(int);
            }
        }

        [Association(Name = "Expert_QueueAgentDisability", Storage = "_Expert", ThisKey = "ExpertID", OtherKey = "ExpertID", IsForeignKey = true)]
        public Expert Expert
        {
            get { return _Expert.Entity; }
            set
            {
                if (_Expert.Entity == value && _Expert.HasLoadedOrAssignedValue)
                    return;
                _Expert.Entity = value;
                ExpertID = value != null ? value.ExpertID : default(int);
            }
        }

        [Association(Name = "Expert_QueueAgentDisability1", Storage = "_ChangedBy", ThisKey = "ChangedByID", OtherKey = "ExpertID", IsForeignKey = true)]
        public Expert ChangedBy
        {
            get { return _ChangedBy.Entity; }
            set
            {
                if (_ChangedBy.Entity == value && _ChangedBy.HasLoadedOrAssignedValue)
                    return;
                _ChangedBy.Entity = value;
                // A null ChangedBy sets ChangedByID to null rather than 0, matching the nullable
                // column.
                ChangedByID = value != null ? value.ExpertID : default(int?);
            }
        }
    }
}
