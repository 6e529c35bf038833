/*
 * Reports that return a grid from one parameters string.
 */
using Chime.FusionCharts;

namespace Chime.ReportUtilities
{
    public interface IDrillDownReport
    {
        GridResult DrillDown( string parameters );
    }
}
