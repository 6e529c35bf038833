/*
 * A report that builds a chart from ReportParams through Global.
 */
using Chime.FusionCharts;

namespace Chime.ReportUtilities
{
    public interface IGlobalReport : IReport
    {
        ChartBase Global(ReportParams p);
    }
}
