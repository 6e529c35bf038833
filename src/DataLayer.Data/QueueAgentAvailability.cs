/*
 * Maps one row of dbo.QueueAgentAvailabilities for LINQ to SQL. Each row records an availability
 * change for an expert on a queue, with a timestamp and an optional presence value. The Queue
 * reference is one-way: setting it updates only QueueID and touches no collection on the Queue.
 */
using System;
using System.Data.Linq;
using System.Data.Linq.Mapping;

namespace DataLayer.Data
{
    [Table(Name = "dbo.QueueAgentAvailabilities")]
    public partial class QueueAgentAvailability
    {
        /// <summary>
        /// Holds the loaded or assigned Queue; the Queue property reads and writes through it.
        /// </summary>
        private EntityRef<Queue> _Queue;

        [Column(IsPrimaryKey = true, IsDbGenerated = true, AutoSync = AutoSync.OnInsert, DbType = "Int NOT NULL IDENTITY")]
        public int ID { get; set; }

        [Column(DbType = "Int NOT NULL")]
        public int QueueID { get; set; }

        [Column(DbType = "Int NOT NULL")]
        public int ExpertID { get; set; }

        [Column(DbType = "Bit NOT NULL")]
        public bool BecameAvailable { get; set; }

        [Column(DbType = "Int")]
        public int? IMPresence { get; set; }

        [Column(DbType = "DateTime NOT NULL")]
        public DateTime Timestamp { get; set; }

        [Association(Name = "Queue_QueueAgentAvailability", Storage = "_Queue", ThisKey = "QueueID", OtherKey = "QueueID", IsForeignKey = true)]
        public Queue Queue
        {
            get { return _Queue.Entity; }
            set
            {
                // Setting the same queue that is already loaded or assigned returns early, so
                // QueueID is left as it is.
                if (_Queue.Entity == value && _Queue.HasLoadedOrAssignedValue)
                    return;
                _Queue.Entity = value;
                // Keeps the foreign key in step with the reference; clearing the queue sets
                // QueueID to 0.
                QueueID = value != null ? value.QueueID : default(int);
            }
        }
    }
}
