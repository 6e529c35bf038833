/*
 * Maps dbo.StandardReplyTypes, which pairs a generated TypeID with a required type text of at most
 * 50 characters.
 */
using System.Data.Linq.Mapping;

namespace DataLayer.Data
{
    [Table(Name = "dbo.StandardReplyTypes")]
    public partial class StandardReplyType
    {
        [Column(IsPrimaryKey = true, IsDbGenerated = true, AutoSync = AutoSync.OnInsert, DbType = "Int NOT NULL IDENTITY")]
        public int TypeID { get; set; }

        [Column(DbType = "NVarChar(50) NOT NULL", CanBeNull = false)]
        public string Type { get; set; }
    }
}
