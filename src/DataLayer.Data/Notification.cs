/*
 * Maps a row of dbo.Notifications to an object holding a database-generated integer key and a
 * required name of up to 50 characters.
 */
using System.Data.Linq.Mapping;

namespace DataLayer.Data
{
    [Table(Name = "dbo.Notifications")]
    public partial class Notification
    {
        [Column(IsPrimaryKey = true, IsDbGenerated = true, AutoSync = AutoSync.OnInsert, DbType = "Int NOT NULL IDENTITY")]
        public int NotificationID { get; set; }

        [Column(DbType = "NVarChar(50) NOT NULL", CanBeNull = false)]
        public string Name { get; set; }
    }
}
