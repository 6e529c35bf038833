/*
 * Maps a row of dbo.QueueGroups, which holds a database-generated GroupID, an optional name of up
 * to 250 characters and a required integer priority.
 */
using System.Data.Linq.Mapping;

namespace DataLayer.Data
{
    [Table(Name = "dbo.QueueGroups")]
    public partial class QueueGroup
    {
        [Column(IsPrimaryKey = true, IsDbGenerated = true, AutoSync = AutoSync.OnInsert, DbType = "Int NOT NULL IDENTITY")]
        public int GroupID { get; set; }

        [Column(DbType = "NVarChar(250)")]
        public string GroupName { get; set; }

        [Column(DbType = "Int NOT NULL")]
        public int Priority { get; set; }
    }
}
