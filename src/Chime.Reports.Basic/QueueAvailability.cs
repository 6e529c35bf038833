/*
 * Produces a one-day scatter chart of a single queue's online/offline history, drawn mainly as
 * colored vertical trend zones spanning each period between availability events. Events are loaded
 * through a data context and turned into point elements and axis labels, all placed on a shared
 * tick-based x axis. For CSV output the elements are copied into the dataset and two column
 * headings are added; otherwise the dataset stays empty and the zones carry the picture.
 */
using DataLayer.Data;
using DataLayer.DTOs.Report;
using Chime.FusionCharts;
using Chime.ReportUtilities;
using Chime.Utils;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Chime.Reports.Basic
{
    public class QueueAvailability : IQueueReport
    {
        internal const string Green = "00FF00";
        internal const string Red = "FF0000";
        internal const string Online = "Online";
        internal const string Offline = "Offline";
        internal const string TimeHeading = "Time UTC";
        internal const string AvailabilityHeader = "Queue Availability for ";

        private readonly Func<IDataContext> _getContext;
        
        public bool StartOnly => true;
        public string Title => "Queue Availability";
        public string ChartType => "scatter";
        public ReportCategory Category => ReportCategory.Basic;

        public QueueAvailability() : this(null) { }

        /// <summary>
        /// Accepts a context factory so another data source can be supplied; null falls back to a
        /// new SqlDataContext, which is created per run and disposed once the events are loaded.
        /// </summary>
        internal QueueAvailability(Func<IDataContext> dataFactory)
        {
            _getContext = dataFactory ?? (() => new SqlDataContext());
        }

        public ChartBase Queue(ReportParams p)
        {
            return GetQueueAvailability(p);
        }

        #region Helpers

        MultiSeriesChart GetQueueAvailability(ReportParams p)
        {
            // For today's report the caller's end time is kept, so the chart stops at the
            // requested time rather than a full day after the start.
            DateTime endOfInterval = p.EndTime;
            if (p.StartTime.Date != DateTime.UtcNow.Date)
            {
                // Report is not for today, so end the interval one day after the start time.
                endOfInterval = p.StartTime.AddDays(1);
            }

            QueueAvailabilityData rs;
            using (var context = _getContext())
            {
                rs = QueueAvailabilityData.Create(p.QueueId, p.StartTime, endOfInterval, context).FixupEvents(p.StartTime, endOfInterval, p.QueueId);
            }

            string labelFormat = ReportTimeUtilities.GetFormatString(p.StartTime, endOfInterval);
            var labelsAndElements = GetLabelsAndElements(rs.AvailabilityEvents, labelFormat, p.Offset, p.IsCsv);
            // The chart starts with one dataset keyed by the queue name and an empty category
            // list; the computed labels are then assigned to its first category.
            var chart = new MultiSeriesChart(ChartInfo.IntData(BuildTitle(p.StartTime, p.Offset)), new List<string>(), new Dictionary<string, List<string>>() {{rs.QueueName, new List<string>()}});
            chart.Categories.First().Labels = labelsAndElements.Labels.ToArray();

            if (p.IsCsv)
            {
                TransformForCSV(chart, rs.QueueName, labelsAndElements.Elements, p.Offset);
            }

            chart.ChartInfo.XAxisMinValue = rs.MinTicks;
            chart.ChartInfo.XAxisMaxValue = rs.MaxTicks;
            chart.ChartInfo.SlantLabels = 0;
            // Zones use endOfInterval rather than p.EndTime, so the last period runs to the same
            // end the data was loaded for.
            var colors = ColorZones(rs.AvailabilityEvents, endOfInterval, p.Offset, labelFormat);
            AddZones(chart, colors);

            return chart;
        }

        internal static void TransformForCSV(MultiSeriesChart chart, string queueName, List<ChartDataSetValue> data, TimeZoneInfo offset)
        {
            //update data
            chart.Datasets.First().Data = data.ToArray();

            //update headings
            chart.CsvHeadings.Add($"Time {offset.DisplayName}");
            chart.CsvHeadings.Add($"{AvailabilityHeader + queueName}");
        }

        internal static void AddZones(MultiSeriesChart si, List<TrendLine> zones)
        {
            si.VTrendLines = new[] { new VTrendLines { Lines = zones } };
        }

        /// <summary>
        /// Every event yields one element, but labels are thinned for the chart: the first event is
        /// always labeled, and later ones only when availability flips or at the last event.
        /// Example: Online, Online, Offline, Offline gives labels on the 1st, 3rd and 4th. CSV
        /// labels every event using the round-trip "o" pattern, while element tooltips keep
        /// formatString.
        /// </summary>
        internal static LabelsAndElements GetLabelsAndElements(List<QueueAvailabilityRecord> events, string formatString, TimeZoneInfo offset, bool isCsv)
        {
            var elements = new List<ChartDataSetValue>();
            var labels = new List<CategoryLabel>();
            QueueAvailabilityRecord previousRecord = null;
            string labelFormat = isCsv ? "o" : formatString;
            foreach (var record in events)
            {
                elements.Add(MakeElement(record, formatString, offset));
                if (previousRecord != null)
                {
                    if (isCsv)
                    {
                        labels.Add(MakeLabel(record, labelFormat, offset));
                    }
                    else if (previousRecord.Available != record.Available || Equals(record, events.Last()))
                    {
                        labels.Add(MakeLabel(record, labelFormat, offset));
                    }
                }
                else
                {
                    labels.Add(MakeLabel(record, labelFormat, offset));
                }
                previousRecord = record;
            }
            return new LabelsAndElements(elements, labels);
        }

        internal static ChartDataSetValue MakeElement(QueueAvailabilityRecord av, string formatString, TimeZoneInfo offset)
        {
            // Y separates the two states vertically, X places the point on the tick axis, and the
            // tooltip repeats the state with the time in the report's time zone.
            return new ChartDataSetValue(
                av.Available ? Online : Offline) {
                ToolText = (av.Available ? Online : Offline) + " - " +
                    ReportTimeUtilities.FormatDateTimeWithOffset(av.Timestamp, offset, formatString),
                X = av.Ticks,
                Y = av.Available ? "1" : "0.1" // value of 1 || 0.1 
            };
        }

        internal static CategoryLabel MakeLabel(QueueAvailabilityRecord av, string labelFormat, TimeZoneInfo offset)
        {
            return new CategoryLabel(ReportTimeUtilities.FormatDateTimeWithOffset(av.Timestamp, offset, labelFormat)) { X = av.Ticks };
        }

        internal string BuildTitle(DateTime startTime, TimeZoneInfo offset)
        {
            // The date is shown in the report's time zone as full month name, two-digit day and
            // four-digit year.
            return $"{Title} on {ReportTimeUtilities.FormatDateTimeWithOffset(startTime, offset, "MMMM dd yyyy")}";
        }

        /// <summary>
        /// Each adjacent pair of events becomes a zone from the earlier to the later tick, colored
        /// by the earlier event's state; a final zone runs from the last event to endTime. Example:
        /// online at 08:00, offline at 12:00, end at midnight gives green 08:00 to 12:00 and red
        /// 12:00 to midnight. Needs at least one event, since Last() throws on an empty list.
        /// </summary>
        internal static List<TrendLine> ColorZones(List<QueueAvailabilityRecord> availabilityEvents, DateTime endTime, TimeZoneInfo offset, string formatString)
        {
            var zones = new List<TrendLine>();
            // Stops one short of the end so next is always valid; the last event is handled after
            // the loop.
            for (int i = 0; i < availabilityEvents.Count - 1; i++)
            {
                var current = availabilityEvents[i];
                var next = availabilityEvents[i + 1];
                var availabilityCurrent = current.Available ? Online : Offline;
                var dtCurrent = ReportTimeUtilities.FormatDateTimeWithOffset(current.Timestamp, offset, formatString);
                var dtNext = ReportTimeUtilities.FormatDateTimeWithOffset(next.Timestamp, offset, formatString);

                var line = new TrendLine
                {
                    Color = current.Available ? Green : Red,
                    StartValue = current.Ticks,
                    EndValue = next.Ticks,
                    IsTrendZone = "1'",
                    DisplayValue = " ",
                    ToolText = $"{availabilityCurrent} {dtCurrent} to {dtNext}"
                };
                zones.Add(line);
            }

            var lastRecord = availabilityEvents.Last();
            var availabilityLast = lastRecord.Available ? Online : Offline;
            var dtLargest = ReportTimeUtilities.FormatDateTimeWithOffset(lastRecord.Timestamp, offset, formatString);
            var dtEnd = ReportTimeUtilities.FormatDateTimeWithOffset(endTime, offset, formatString);

            zones.Add(new TrendLine
            {
                Color = lastRecord.Available ? Green : Red,
                StartValue = lastRecord.Ticks,
                EndValue = endTime.Ticks.ToString(CultureInfo.InvariantCulture),
                DisplayValue = " ",
                ToolText = $"{availabilityLast} {dtLargest} to {dtEnd}"
            });

            return zones;
        }

        #endregion

        public class LabelsAndElements
        {
            public List<ChartDataSetValue> Elements { get; }
            public List<CategoryLabel> Labels { get; }

            public LabelsAndElements(List<ChartDataSetValue> elements, List<CategoryLabel> labels)
            {
                // Null lists become empty so callers can read Elements and Labels without null
                // checks.
                Elements = elements ?? new List<ChartDataSetValue>();
                Labels = labels ?? new List<CategoryLabel>();
            }
        }
    }
}
