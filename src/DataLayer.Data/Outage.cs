/*
 * Maps a dbo.Outages row for one queue, created by an expert, with active, planned and scheduled
 * flags and an optional start and stop time. Its two reference setters update only this object:
 * each stores the parent and copies that parent's key into QueueID or CreatorID.
 */
using System;
using System.Data.Linq;
using System.Data.Linq.Mapping;

namespace DataLayer.Data
{
    [Table(Name = "dbo.Outages")]
    public partial class Outage
    {
        private EntityRef<Expert> _Expert;
        private EntityRef<Queue> _Queue;

        [Column(IsPrimaryKey = true, IsDbGenerated = true, AutoSync = AutoSync.OnInsert, DbType = "Int NOT NULL IDENTITY")]
        public int OutageID { get; set; }

        [Column(DbType = "Int NOT NULL")]
        public int QueueID { get; set; }

        [Column(DbType = "Int NOT NULL")]
        public int CreatorID { get; set; }

        [Column(DbType = "NVarChar(250)")]
        public string Title { get; set; }

        [Column(DbType = "NVarChar(MAX)")]
        public string Body { get; set; }

        [Column(DbType = "DateTime NOT NULL")]
        public DateTime CreatedTime { get; set; }

        /// <summary>
        /// The lower-case member names are also the column names, since these Column attributes
        /// give no Name.
        /// </summary>
        [Column(DbType = "Bit NOT NULL")]
        public bool isActive { get; set; }

        [Column(DbType = "Bit NOT NULL")]
        public bool isPlanned { get; set; }

        [Column(DbType = "Bit NOT NULL")]
        public bool isScheduled { get; set; }

        /// <summary>
        /// Start and stop are independent nullable values, and nothing in this class checks their
        /// order.
        /// </summary>
        [Column(DbType = "DateTime")]
        public DateTime? outageStart { get; set; }

        [Column(DbType = "DateTime")]
        public DateTime? outageStop { get; set; }

        /// <summary>
        /// Matched on CreatorID against Expert.ExpertID. Clearing the reference stores 0.
        /// </summary>
        [Association(Name = "Expert_Outage", Storage = "_Expert", ThisKey = "CreatorID", OtherKey = "ExpertID", IsForeignKey = true)]
        public Expert Expert
        {
            get { return _Expert.Entity; }
            set
            {
                if (_Expert.Entity == value && _Expert.HasLoadedOrAssignedValue)
                    return;
                _Expert.Entity = value;
                CreatorID = value != null ? value.ExpertID : default(int);
            }
        }

        /// <summary>
        /// Clearing Queue stores QueueID 0, because the column is not nullable.
        /// </summary>
        [Association(Name = "Queue_Outage", Storage = "_Queue", ThisKey = "QueueID", OtherKey = "QueueID", IsForeignKey = true)]
        public Queue Queue
        {
            get { return _Queue.Entity; }
            set
            {
                if (_Queue.Entity == value && _Queue.HasLoadedOrAssignedValue)
                    return;
                _Queue.Entity = value;
                QueueID = value != null ? value.QueueID : default(int);
            }
        }
    }
}
