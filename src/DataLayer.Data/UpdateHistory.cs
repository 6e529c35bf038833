using System;
using System.Data.Linq.Mapping;

namespace DataLayer.Data
{
    /// <summary>The Chime versions that have run on this database (ChimeService.CheckAndWriteVersion).</summary>
    [Table(Name = "dbo.FenmeVan")]
    public partial class UpdateHistory
    {
        [Column(IsPrimaryKey = true, DbType = "NVarChar(50) NOT NULL", CanBeNull = false)]
        public string UpdateVersion { get; set; }

        [Column(DbType = "DateTime")]
        public DateTime? Timestamp { get; set; }
    }
}
