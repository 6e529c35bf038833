/*
 * Adds per-queue target lines to charts, reading each target from ReportData.Instance and leaving
 * the chart alone when the queue has no target. All three lines share one color and place their
 * value on the right; only the concurrency line shows a percent sign.
 */
using Chime.FusionCharts;
using DataLayer;

namespace Chime.ReportUtilities
{
    public static class TrendlineHelper
    {
        public static void AddConcurrentTrendline( ChartBase chart, int queueId )
        {
            // The nullable target becomes text with a % suffix: a target of 80 gives "80%".
            var targetConcurrency = ReportData.Instance.GetTargetConcurrency( queueId );
            if ( !targetConcurrency.HasValue ) 
                return;
            chart.AddTrendLine( new TrendLine()
            {
                StartValue = targetConcurrency + "%",
                Color = "#0075c2",
                ValueOnRight = "1",
                DisplayValue = "Target Chat{br}Concurrency"
            });
        }

        public static void AddASATrendline(Chart chart, int queueId)
        {
            var targetASA = ReportData.Instance.GetTargetASA(queueId);
            if (!targetASA.HasValue)
                return;
            chart.AddTrendLine(new TrendLine()
            {
                StartValue = targetASA.ToString(),
                Color = "#0075c2",
                ValueOnRight = "1",
                DisplayValue = "Target ASA"
            });
        }

        public static void AddDurationTrendline(MultiSeriesChart chart, int queueId)
        {
            var targetChatDuration = ReportData.Instance.GetTargetChatDuration( queueId );
            if( !targetChatDuration.HasValue )
                return;
                // The target is written as a plain number, unlike the concurrency line's
                // percentage.
                chart.AddTrendLine(new TrendLine()
                {
                    StartValue = targetChatDuration.ToString(),
                    Color = "#0075c2",
                    ValueOnRight = "1",
                    DisplayValue = "Target Chat{br}Duration"
                });
        }
    }
}
