using System.Linq;
using Chime.FusionCharts;
using Chime.ReportUtilities;

namespace ChimeSH.Model.Reporting
{
    public static class GridResultExtensions
    {
        /// <summary>Drops the drill-down grid's link column, which holds markup rather than data, before the grid goes out as CSV.</summary>
        public static void SanitizeDrillDownGridForCSV(this GridResult grid)
        {
            if (grid?.labels != null)
            {
                // Columns are matched by field name only. A null grid or null labels leaves the
                // grid unchanged.
                grid.labels = grid.labels.Where(l => l.field != GridHelpers.DetailsLink.field).ToList();
            }
        }
    }
}
