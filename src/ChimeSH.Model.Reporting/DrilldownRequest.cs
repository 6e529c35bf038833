/*
 * Queued drill-down grid request; Task exposes ResultTask untyped for the manager's polling.
 */
using System.Threading.Tasks;
using Chime.FusionCharts;

namespace ChimeSH.Model.Reporting
{
    public class DrilldownRequest : IReportRequest
    {
        public string Params { get; set; }
        public Task<GridResult> ResultTask { get; set; }
        public Task Task => ResultTask;
    }
}
