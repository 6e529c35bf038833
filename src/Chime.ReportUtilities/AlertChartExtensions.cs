/*
 * Turns any IAlertChart into a ChartController whose path is /Alerts/ plus the chart's runtime
 * type name.
 */
namespace Chime.ReportUtilities
{
    public static class AlertChartExtensions
    {
        public static ChartController AlertChart(this IAlertChart chart)
        {
            return new ChartController( $"/Alerts/{chart.GetType().Name}", chart.Title, chart.ChartType, null, false );
        }
    }
}
