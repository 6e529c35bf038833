/*
 * Builds a time-scaled column chart of average bot chat duration in seconds for one queue, with
 * one series for chats deflected by the bot and one for chats answered by an agent. Queue fetches
 * the queue's bot deflection rows once and buckets them in memory. The database filter uses the
 * deflection timestamp, but each row is assigned to an interval by its session start time, with
 * both interval bounds inclusive. Each interval adds exactly one value to each series, which keeps
 * both series aligned with the interval labels.
 */
namespace Chime.Reports.Bot
{
    using Chime.FusionCharts;
    using Chime.ReportUtilities;
    using Chime.Utils;
    using DataLayer;
    using DataLayer.Data;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;

    public class AverageBotDurationOverTime
    : IQueueReport, IReport
    {
        public string Title
        {
            get
            {
                return "Average Bot Chat Duration Over Time";
            }
        }

        public string ChartType
        {
            get
            {
                return "scrollcolumn2d";
            }
        }

        public bool StartOnly
        {
            get
            {
                return false;
            }
        }

        public ReportCategory Category
        {
            get
            {
                return ReportCategory.Bot;
            }
        }

        public ChartBase Queue(ReportParams p)
        {
            var fai = ReportTimeUtilities.GetFormatAndIntervals(p.StartTime, p.EndTime, p.Offset);

            using (QMLyncDataContext db = DataLayer.Data.DataExtensions.GetContext())
            {
                var botDeflections = db.BotSessionDeflections.Where(s => s.QueueId == p.QueueId && s.TimestampUtc >= p.StartTime && s.TimestampUtc <= p.EndTime);

                // ToList materializes the projection so the per-interval filtering and duration
                // arithmetic below run in memory over a single query result.
                var Results = botDeflections.Select(s => new
                {
                    s.SessionId,
                    s.BotRegistry.BotName,
                    s.StartedTimestampUtc,
                    s.TimestampUtc,
                    s.WasDeflected,
                    s.Session.SessionStartTime,
                    s.Session.StartedRoutingUTC
                }).ToList();



                var regularSeries = new Dictionary<string, List<string>>()
                {
                    { "Deflected by Bot", new List<string>() },
                    { "Answered by Agent", new List<string>() }
                };   

                foreach (var interval in fai.Intervals)
                {
                    // A deflected chat's duration runs from the bot start, or from session start
                    // when no bot start was recorded. For example, a bot start of 10:00:00 and a
                    // deflection at 10:01:30 give 90 seconds.
                    var deflected = Results.Where(s => s.SessionStartTime >= interval.Item1 && s.SessionStartTime <= interval.Item2 && s.WasDeflected).Select(s =>
                    {
                        if (s.StartedTimestampUtc.HasValue)
                        {
                            return ((s.TimestampUtc - s.StartedTimestampUtc.Value).TotalSeconds);
                        }
                        return ((s.TimestampUtc - s.SessionStartTime).TotalSeconds);
                    }).ToList();

                    // For chats handed to an agent, a missing bot start falls back to the wait
                    // until routing began. A row with neither timestamp counts as 0 seconds and
                    // still pulls the interval's average down.
                    var notDeflected = Results.Where(s => s.SessionStartTime >= interval.Item1 && s.SessionStartTime <= interval.Item2 && !s.WasDeflected).Select(s =>
                    {
                        if (s.StartedTimestampUtc.HasValue)
                        {
                            return (s.TimestampUtc - s.StartedTimestampUtc.Value).TotalSeconds;
                        }
                        if (s.StartedRoutingUTC.HasValue)
                        {
                            return (s.StartedRoutingUTC.Value - s.SessionStartTime).TotalSeconds;
                        }
                        return 0d;

                    }).ToList();

                    // An empty interval shows "0". Otherwise the mean is formatted with one
                    // decimal in invariant culture, so durations of 90 and 30 seconds give "60.0"
                    // whatever the server locale.
                    regularSeries["Deflected by Bot"].Add(deflected.Any() ? deflected.Average().ToString("F1", CultureInfo.InvariantCulture) : "0");
                    regularSeries["Answered by Agent"].Add(notDeflected.Any() ? notDeflected.Average().ToString("F1", CultureInfo.InvariantCulture) : "0");
                }

                // There is one label per interval, taken from the interval start, converted
                // through ReportParams and written in round-trip "o" format, so the labels match
                // the series lengths.
                var LabelNames = fai.Intervals.Select(i => p.ConvertDate(i.Item1, "o")).ToList();
                var chart = new MultiSeriesChart(ChartInfo.TimeScaled("Average Bot Chat Duration Over Time"), LabelNames, regularSeries);

                return chart;
            }
        }


    }
}
