/*
 * Maps a row of dbo.QueueAvailabilities, which records whether a queue itself was available at a
 * given time, with an optional integer Reason. It has no association and refers to the queue only
 * by QueueID.
 */
using System;
using System.Data.Linq.Mapping;

namespace DataLayer.Data
{
    [Table(Name = "dbo.QueueAvailabilities")]
    public partial class QueueAvailability
    {
        [Column(IsPrimaryKey = true, IsDbGenerated = true, AutoSync = AutoSync.OnInsert, DbType = "Int NOT NULL IDENTITY")]
        public int ID { get; set; }

        [Column(DbType = "Int NOT NULL")]
        public int QueueID { get; set; }

        [Column(DbType = "Bit NOT NULL")]
        public bool Available { get; set; }

        [Column(DbType = "Int")]
        public int? Reason { get; set; }

        [Column(DbType = "DateTime NOT NULL")]
        public DateTime Timestamp { get; set; }
    }
}
