/*
 * A report with a category that builds a chart through Queue.
 */
using Chime.FusionCharts;

namespace Chime.ReportUtilities
{
    public interface IQueueReport : IReport
    {
        ReportCategory Category { get; }
        ChartBase Queue(ReportParams p);
    }
}
