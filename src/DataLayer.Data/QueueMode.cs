/*
 * Maps rows of dbo.QueueModes for LINQ to SQL, each holding a database-generated integer key and a
 * required name of at most 50 characters.
 */
using System.Data.Linq.Mapping;

namespace DataLayer.Data
{
    [Table(Name = "dbo.QueueModes")]
    public partial class QueueMode
    {
        [Column(IsPrimaryKey = true, IsDbGenerated = true, AutoSync = AutoSync.OnInsert, DbType = "Int NOT NULL IDENTITY")]
        public int QueueModesID { get; set; }

        [Column(DbType = "NVarChar(50) NOT NULL", CanBeNull = false)]
        public string Name { get; set; }
    }
}
