/*
 * Maps dbo.ReportMetrics, a run count per report whose name is its primary key and is not
 * generated by the database.
 */
using System.Data.Linq.Mapping;

namespace DataLayer.Data
{
    [Table(Name = "dbo.ReportMetrics")]
    public partial class ReportMetric
    {
        [Column(IsPrimaryKey = true, DbType = "NVarChar(250) NOT NULL", CanBeNull = false)]
        public string ReportName { get; set; }

        [Column(DbType = "Int NOT NULL")]
        public int RunCount { get; set; }
    }
}
