/*
 * Maps a virtual agent row of dbo.VirtualAgents: a generated key, a required name of up to 250
 * characters, and optional description, author, file name and version texts. It also holds
 * non-null Type, Enable and Timeout values and declares no association properties.
 */
using System.Data.Linq.Mapping;

namespace DataLayer.Data
{
    [Table(Name = "dbo.VirtualAgents")]
    public partial class VirtualAgent
    {
        [Column(IsPrimaryKey = true, IsDbGenerated = true, AutoSync = AutoSync.OnInsert, DbType = "Int NOT NULL IDENTITY")]
        public int ID { get; set; }

        [Column(DbType = "NVarChar(250) NOT NULL", CanBeNull = false)]
        public string Name { get; set; }

        [Column(DbType = "NVarChar(MAX)")]
        public string Description { get; set; }

        [Column(DbType = "NVarChar(250)")]
        public string Author { get; set; }

        [Column(DbType = "NVarChar(500)")]
        public string FileName { get; set; }

        [Column(DbType = "Int NOT NULL")]
        public int Type { get; set; }

        [Column(DbType = "NVarChar(50)")]
        public string Version { get; set; }

        [Column(DbType = "Bit NOT NULL")]
        public bool Enable { get; set; }

        [Column(DbType = "Int NOT NULL")]
        public int Timeout { get; set; }
    }
}
