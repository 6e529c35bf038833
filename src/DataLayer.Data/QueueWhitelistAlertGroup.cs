/*
 * Maps rows of dbo.QueueWhitelistAlertGroups, each tied to a queue only by its QueueID number and
 * carrying optional CN, SAMAccountName and description texts.
 */
using System.Data.Linq.Mapping;

namespace DataLayer.Data
{
    [Table(Name = "dbo.QueueWhitelistAlertGroups")]
    public partial class QueueWhitelistAlertGroup
    {
        [Column(IsPrimaryKey = true, IsDbGenerated = true, AutoSync = AutoSync.OnInsert, DbType = "Int NOT NULL IDENTITY")]
        public int ID { get; set; }

        /// <summary>
        /// A plain number with no navigation property, so it must be set directly.
        /// </summary>
        [Column(DbType = "Int NOT NULL")]
        public int QueueID { get; set; }

        [Column(DbType = "NVarChar(250)")]
        public string CN { get; set; }

        [Column(DbType = "NVarChar(250)")]
        public string SAMAccountName { get; set; }

        [Column(DbType = "NVarChar(500)")]
        public string Description { get; set; }
    }
}
