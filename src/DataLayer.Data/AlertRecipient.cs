/*
 * Maps a row of dbo.AlertRecipients: a required URI and an optional display name under a
 * database-generated key, with no references to other rows.
 */
using System.Data.Linq.Mapping;

namespace DataLayer.Data
{
    [Table(Name = "dbo.AlertRecipients")]
    public partial class AlertRecipient
    {
        [Column(IsPrimaryKey = true, IsDbGenerated = true, AutoSync = AutoSync.OnInsert, DbType = "Int NOT NULL IDENTITY")]
        public int AlertRecipientID { get; set; }

        [Column(DbType = "NVarChar(250) NOT NULL", CanBeNull = false)]
        public string URI { get; set; }

        [Column(DbType = "NVarChar(250)")]
        public string DisplayName { get; set; }
    }
}
