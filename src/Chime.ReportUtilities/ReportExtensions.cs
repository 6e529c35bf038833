/*
 * Derives chart controllers and drill-down link strings from report instances, using each report's
 * runtime type name as its identifier in paths and links. Global chart paths end in _Global, the
 * same suffix that ReportParams.IsGlobalAction searches for and BaseChartAction removes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Chime.Enums;
using DataLayer;
using log4net;

namespace Chime.ReportUtilities
{
    public static class ReportExtensions
    {
        private static readonly ILog Log = LogManager.GetLogger( MethodBase.GetCurrentMethod().DeclaringType );

        /// <summary>
        /// The category is Global unless the report also implements IQueueReport, in which case the
        /// report's own category is used.
        /// </summary>
        public static ChartController GlobalChart( this IGlobalReport report )
        {
            var chartPath = $"/Report/{report.GetType().Name}_Global";
            var queueReport = report as IQueueReport;
            var category = ReportCategory.Global;
            if ( queueReport != null )
            {
                category = queueReport.Category;
            }
            return new ChartController( chartPath, report.Title, report.ChartType, category, report.StartOnly );
        }
        public static ChartController QueueChart( this IQueueReport report )
        {
            return new ChartController(
                $"/Report/{report.GetType().Name}",
                report.Title,
                report.ChartType,
                report.Category,
                report.StartOnly);
        }
        /// <summary>
        /// Appends a comma after every id, so [3, 7] gives "3,7," with a trailing comma, and an
        /// empty sequence gives an empty string.
        /// </summary>
        public static string ConcatQueueIds( this IEnumerable<int> queueIds )
        {
            return queueIds.Aggregate( "", ( current, queueId ) => current + queueId + "," );
        }

        /// <summary>
        /// Link format: a fixed prefix and a hyphen, then the report type name, the queue value and
        /// the start and end times, separated by semicolons. The times use the round-trip "o"
        /// format, which keeps fractional seconds and the time's Kind or offset. The overloads
        /// below append further fields in the same way.
        /// </summary>
        public static string DrilldownLink( this IDrillDownReport report, string queueId, DateTime startTime, DateTime endTime)
        {
            return string.Format("j-Chime.dashboard.queueDash.drillDown-{0};{1};{2:o};{3:o}", report.GetType().Name, queueId, startTime, endTime);

        }

        public static string DrilldownLink(this IDrillDownReport report, int queueId, DateTime startTime, DateTime endTime)
        {
            return string.Format("j-Chime.dashboard.queueDash.drillDown-{0};{1};{2:o};{3:o}", report.GetType().Name, queueId, startTime, endTime);

        }
        public static string DrilldownLink(this IDrillDownReport report, string queueIds, DateTime startTime, DateTime endTime, string filterParam1)
        {
            return string.Format("j-Chime.dashboard.queueDash.drillDown-{0};{1};{2:o};{3:o};{4}", report.GetType().Name, queueIds, startTime, endTime, filterParam1);

        }
        /// <summary>
        /// SessionState is written as its enum name, followed by seekerName as the last field.
        /// </summary>
        public static string DrilldownLink(this IDrillDownReport report, string queueIds, DateTime startTime, DateTime endTime, SessionState sessionState, string seekerName)
        {
            return string.Format("j-Chime.dashboard.queueDash.drillDown-{0};{1};{2:o};{3:o};{4};{5}", report.GetType().Name, queueIds, startTime, endTime, sessionState, seekerName);

        }
    }
}
