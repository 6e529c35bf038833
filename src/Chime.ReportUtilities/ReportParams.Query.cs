using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Chime.Utils;
using DataLayer;
using NodaTime.TimeZones;

namespace Chime.ReportUtilities
{
    public partial class ReportParams
    {
        /// <summary>
        /// Reads a report request: "start"/"stop" (UTC), "queueId", "sessionId", "csv" and the viewer's time zone
        /// "zone" (IANA or Windows id; UTC when absent or unknown). The query is a dictionary or Nancy's request query.
        /// </summary>
        public ReportParams(IEnumerable query, string chartAction, Func<int, string> getQueueName = null)
        {
            // Any query that is not a string-to-object dictionary must be Nancy's
            // DynamicDictionary, or the cast throws.
            var values = query as IDictionary<string, object> ?? ToDictionary((Nancy.DynamicDictionary)query);
            _getQueueName = getQueueName ?? QueueData.Instance.GetQueueName;
            ChartAction = chartAction ?? string.Empty;
            IsCsv = IsCsvAction() || HasCsvQueryStringValue(values);
            IsGlobal = IsGlobalAction();

            values.TryGetValue("start", out var start);
            values.TryGetValue("stop", out var stop);
            // DateTime values are used as given. Strings are parsed, and a missing or unparseable
            // value throws ArgumentException.
            StartTime = start is DateTime startDate ? ToUtc(startDate) : GetQueryParamUTC(values, "start");
            StopTime = stop is DateTime stopDate ? ToUtc(stopDate) : GetQueryParamUTC(values, "stop");
            // the stop starts the next period: the report's period ends one step of SQL Server's datetime (3 ms) before it
            EndTime = StopTime.AddMilliseconds(-3);
            // Strings keep the request's own text, while DateTime values give the sortable "s"
            // form of the UTC time. The CSV file name uses these.
            Start = start is DateTime ? StartTime.ToString("s") : start.ToString();
            Stop = stop is DateTime ? StopTime.ToString("s") : stop.ToString();

            // A missing or non-numeric id becomes -1.
            QueueId = int.TryParse(GetQueryParam(values, "queueId", string.Empty), out var queueId) ? queueId : -1;
            SessionId = int.TryParse(GetQueryParam(values, "sessionId", string.Empty), out var sessionId) ? sessionId : -1;
            if (!IsGlobal && QueueId >= 0)
            {
                QueueIds.Add(QueueId);
            }

            Offset = FindTimeZone(GetQueryParam(values, "zone", string.Empty));
            FormatString = ReportTimeUtilities.GetFormatString(StartTime, StopTime);
        }

        /// <summary>The stop as requested, which the titles print; the period ends 3 ms before it (<see cref="EndTime"/>).</summary>
        private DateTime StopTime { get; }

        private static IDictionary<string, object> ToDictionary(Nancy.DynamicDictionary query)
        {
            return query.ToDictionary(key => key, key => (object)((object)query[key])?.ToString(), StringComparer.OrdinalIgnoreCase);
        }

        private static DateTime ToUtc(DateTime time)
        {
            // An Unspecified time is taken to be UTC already and is not converted.
            return time.Kind == DateTimeKind.Local ? time.ToUniversalTime() : DateTime.SpecifyKind(time, DateTimeKind.Utc);
        }

        private static TimeZoneInfo FindTimeZone(string zone)
        {
            if (string.IsNullOrWhiteSpace(zone))
            {
                return TimeZoneInfo.Utc;
            }

            var maps = TzdbDateTimeZoneSource.Default.WindowsMapping.MapZones;
            // Tried in order: the zone as given, then the Windows ids it maps to as an IANA id,
            // then the IANA ids for it as a Windows id, territory "001" first.
            var ids = new[] { zone }
                .Concat(maps.Where(m => m.TzdbIds.Contains(zone, StringComparer.OrdinalIgnoreCase)).Select(m => m.WindowsId))
                .Concat(maps.Where(m => string.Equals(m.WindowsId, zone, StringComparison.OrdinalIgnoreCase)).OrderBy(m => m.Territory != "001").SelectMany(m => m.TzdbIds));
            foreach (var id in ids)
            {
                try
                {
                    // The first id the host recognises wins. Unknown or invalid ids move on to the
                    // next candidate, and other errors propagate.
                    return TimeZoneInfo.FindSystemTimeZoneById(id);
                }
                catch (Exception ex) when (ex is TimeZoneNotFoundException || ex is InvalidTimeZoneException)
                {
                }
            }

            Log.Warn($"Unknown time zone {zone}, using UTC");
            return TimeZoneInfo.Utc;
        }
    }
}
