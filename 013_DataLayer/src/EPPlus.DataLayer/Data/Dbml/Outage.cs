using System;
using System.Data.Linq.Mapping;

namespace DataLayer.Data
{
    [Table(Name = "dbo.Outages")]
    public partial class Outage
    {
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

        [Column(DbType = "Bit NOT NULL")]
        public bool isActive { get; set; }

        [Column(DbType = "Bit NOT NULL")]
        public bool isPlanned { get; set; }

        [Column(DbType = "Bit NOT NULL")]
        public bool isScheduled { get; set; }

        [Column(DbType = "DateTime")]
        public DateTime? outageStart { get; set; }

        [Column(DbType = "DateTime")]
        public DateTime? outageStop { get; set; }
    }
}
