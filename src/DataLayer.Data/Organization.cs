/*
 * Maps a row of dbo.Organizations to an object holding a database-generated integer key and a
 * required name of up to 250 characters.
 */
using System.Data.Linq.Mapping;

namespace DataLayer.Data
{
    [Table(Name = "dbo.Organizations")]
    public partial class Organization
    {
        [Column(IsPrimaryKey = true, IsDbGenerated = true, AutoSync = AutoSync.OnInsert, DbType = "Int NOT NULL IDENTITY")]
        public int OrganizationID { get; set; }

        [Column(DbType = "NVarChar(250) NOT NULL", CanBeNull = false)]
        public string Name { get; set; }
    }
}
