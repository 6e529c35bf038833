/*
 * Carries the settings of one report request: time range, target zone, queue or queues, CSV and
 * global flags, format string and session id. Static helpers read values from a string-keyed
 * dictionary, falling back to defaults or throwing ArgumentException on bad input. The chart
 * action string, stripped of its csv and _Global markers, names the CSV download file. Time
 * formatting goes through ReportTimeUtilities with the stored zone.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Chime.Utils;
using DataLayer;
using log4net;
using NodaTime;
using NodaTime.TimeZones.Cldr;

namespace Chime.ReportUtilities
{
    public partial class ReportParams
    {
        /// <summary>
        /// Queue name lookup, read only when building the file name of a non-global CSV download.
        /// </summary>
        private readonly Func<int,string> _getQueueName;
        private static readonly ILog Log = LogManager.GetLogger( MethodBase.GetCurrentMethod().DeclaringType );

        private string Start { get; }
        private string Stop { get; }

        public DateTime StartTime { get; }
        public string StartTimeFormatted => ReportTimeUtilities.FormatDateTimeWithOffset(StartTime, Offset, FormatString);

        public DateTime EndTime { get; }
        /// <summary>
        /// Formats StopTime with the stored zone and format string.
        /// </summary>
        public string EndTimeFormatted => ReportTimeUtilities.FormatDateTimeWithOffset(StopTime, Offset, FormatString);

        public string ChartAction { get; }
        /// <summary>
        /// Strips a trailing csv (any case) when the action ends with it, then every case-sensitive
        /// _Global: "Foo_Globalcsv" gives "Foo".
        /// </summary>
        public string BaseChartAction => IsCsvAction() ? GetBaseAction().Replace("_Global", "") : ChartAction.Replace("_Global", "");

        public TimeZoneInfo Offset   { get; }
        public int  QueueId { get; }
        public List<int> QueueIds { get; } = new List<int>();
        public bool IsCsv { get; }
        public bool IsGlobal { get; }
        public string FormatString { get; }
        public int SessionId { get; }

        /// <summary>
        /// Colons in the raw start and stop strings become dots, so the name holds no ':'
        /// characters, which Windows file names reject. Global requests use Global in place of the
        /// queue id and name.
        /// </summary>
        public string CsvDownloadFileName => IsGlobal ?
              $"{BaseChartAction}-Global-{Start.Replace(':','.')} to {Stop.Replace(':', '.')}.csv"
            : $"{BaseChartAction}-{QueueId}-{_getQueueName(QueueId)}-{Start.Replace(':', '.')} to {Stop.Replace(':', '.')}.csv";

        /// <summary>
        /// Packs the arguments under the start, stop and queueId keys, passing an empty string and
        /// null as the other two constructor arguments.
        /// </summary>
        public static ReportParams Create(int queueId, DateTime start, DateTime end)
        {
            return new ReportParams(
                new Dictionary<string, object>() {["start"] = start, ["stop"] = end, ["queueId"] = queueId},
                string.Empty, null);
        }

        /// <summary>
        /// A missing csv key counts as "false"; only a value whose text is "true" in any case turns
        /// CSV on, and a null value does not.
        /// </summary>
        private static bool HasCsvQueryStringValue( IDictionary<string, object> query )
        {
            return string.Equals( GetQueryParam( query, "csv", "false" ), "true", StringComparison.InvariantCultureIgnoreCase );
        }
        private bool IsCsvAction()
        {
            return ChartAction.EndsWith( "csv", StringComparison.InvariantCultureIgnoreCase );
        }

        private bool IsGlobalAction()
        {
            return ChartAction.IndexOf( "_Global", StringComparison.InvariantCultureIgnoreCase ) >= 0;
        }

        private string GetBaseAction()
        {
            // "Reportcsv" becomes "Report"; an action without the suffix is returned unchanged.
            return ChartAction.EndsWith( "csv", StringComparison.InvariantCultureIgnoreCase ) ? ChartAction.Substring(0, ChartAction.Length - 3) : ChartAction;
        }

        /// <summary>
        /// Any failure, whether a missing key, a null value or unparsable text, is rethrown as
        /// ArgumentException naming the parameter. The value goes through ToString and
        /// DateTime.Parse with the current culture, and ToUniversalTime treats a result without
        /// zone information as local time.
        /// </summary>
        private static DateTime GetQueryParamUTC( IDictionary<string, object> query, string paramName )
        {
            try
            {
                var param = query[ paramName ];
                var paramValue = param != null ? param.ToString() : null;
                var time = DateTime.Parse( paramValue );
                return time.ToUniversalTime();
            }
            catch ( Exception ex )
            {
                throw new ArgumentException( $"Invalid query parameter {paramName}", paramName, ex );
            }
        }

        /// <summary>
        /// Only a null or non-integer value falls back to the default of -1; the indexer is read
        /// first, so with a Dictionary a missing key throws KeyNotFoundException.
        /// </summary>
        private static int GetQueryParamInt( IDictionary<string, object> query, string paramName, int @default = -1 )
        {
            if( query[paramName] != null)
            {
                var param = query[paramName];
                var paramValue = param != null ? param.ToString() : null;
                int paramInt;
                if (int.TryParse(paramValue, out paramInt))
                    return paramInt;
            }
            return @default;
        }

        /// <summary>
        /// A present key returns its value's text, or null if the value is null, even when a
        /// default is given. A missing key returns the default, or throws ArgumentException when no
        /// default is supplied.
        /// </summary>
        private static string GetQueryParam( IDictionary<string, object> query, string paramName, string @default = null )
        {

            object param;
            var paramFound = query.TryGetValue( paramName, out param );

            if ( paramFound )
            {
                return param?.ToString();
            }

            if ( @default != null )
                return @default;

            throw new ArgumentException( $"Invalid query parameter {paramName}", paramName );
        }

        /// <summary>
        /// CSV dates are formatted through the stored zone; other output formats the DateTime as it
        /// stands.
        /// </summary>
        public string ConvertDate(DateTime date, string format)
        {
            return IsCsv
                ? ReportTimeUtilities.FormatDateTimeWithOffset(date, Offset, format)
                : date.ToString(format);
        }
    }
}
