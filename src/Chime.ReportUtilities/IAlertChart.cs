/*
 * Alert chart contract: title, chart type, and chart per alert id.
 */
using Chime.FusionCharts;

namespace Chime.ReportUtilities
{
    public interface IAlertChart
    {
        string Title { get; }
        string ChartType { get; }
        ChartBase Chart( int alertId, bool isCsv = false );
    }
}
