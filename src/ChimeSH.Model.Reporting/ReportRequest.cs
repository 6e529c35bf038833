/*
 * Pairs a report's parameters with the task that produces its chart, and exposes that same task
 * untyped through Task.
 */
using System.Threading.Tasks;
using Chime.FusionCharts;
using Chime.ReportUtilities;

namespace ChimeSH.Model.Reporting
{
    public class ReportRequest : IReportRequest
    {
        public ReportParams Params { get; set; }
        public Task<ChartBase> ResultTask { get; set; }
        public Task Task => ResultTask;
    }
}
