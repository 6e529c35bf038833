/*
 * Builds the chat-analytics reports that group sessions by the enquiry details a seeker entered.
 * There are three: a pie with one slice per enquiry category, a pie with one slice per
 * category-and-type pair, and a grid of sessions with those details. Each report fetches session
 * details for the chosen queues and time range and wraps each one in an ApacGridRow, so that
 * seeker-data entries read as columns, then counts or lists them. Slice labels go into drill-down
 * links. The drill-down methods parse them back, refetch the same range, keep the matching
 * sessions and pass them to DetailsWithMetadata.MakeGrid, which the grid report also uses.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Chime.FusionCharts;
using Chime.ReportUtilities;
using Chime.Utils;
using DataLayer;
using DataLayer.Data;
using DataLayer.DTOs;
using log4net;

namespace Chime.Reports.Analytics
{
    /// <summary>
    /// Session-details row that exposes selected seeker-data entries as properties, so grid labels
    /// can address them by property name.
    /// </summary>
    public class ApacGridRow : QueueSessionDetails
    {
        /// <summary>
        /// Copies the source's values by reflection over the properties of its runtime type,
        /// skipping any that lack a getter or a setter. The row is a separate object, so later
        /// edits to its time values leave the source untouched.
        /// </summary>
        public ApacGridRow(QueueSessionDetails queueSessionDetails)
        {
            var properties = queueSessionDetails.GetType()
                .GetProperties();
            foreach (var propertyInfo in properties)
            {
                if (propertyInfo.CanRead && propertyInfo.CanWrite)
                {
                    propertyInfo.SetValue(this, propertyInfo.GetValue(queueSessionDetails));
                }
            }

            // Carries the seeker data over through the field, since the loop above copies only
            // properties that can be both read and written.
            _seekerDataDictionary = queueSessionDetails.SeekerData;
        }

        /// <summary>
        /// Each property below reads one key from the seeker data. The grid labels in
        /// DetailsWithMetadata refer to the property names, not to the keys.
        /// </summary>
        public string Country => SeekerData.Get("CountrySelect");

        public string EnquiryType => SeekerData.Get("EnquiryTypeSelect");

        public string PartNumber => SeekerData.Get("EnquiryPartNum");

        public string OrderNumber => SeekerData.Get("EnquiryOrderNum");

        public string EnquiryBranchCode => SeekerData.Get("EnquiryBranchCode");

        public string EnquiryCategory => SeekerData.Get("EnquiryCategory");
    }

    /// <summary>
    /// Pie chart with one slice per enquiry category, each slice linking to a grid of its sessions.
    /// </summary>
    public class ChatsByEnquiryCategory : IQueueReport, IDrillDownReport
    {
        public string Title
        {
            get { return "Chats by Enquiry Category"; }
        }

        public string ChartType
        {
            get { return "pie3d"; }
        }

        public bool StartOnly
        {
            get { return false; }
        }

        public ReportCategory Category
        {
            get { return ReportCategory.ChatAnalytics; }
        }

        public ChartBase Queue(ReportParams p)
        {
            // The data-context scope spans both the fetch and the counting below.
            using (DataExtensions.GetContext())
            {
                var queueIdStr = p.QueueIds.ConcatQueueIds();
                // Sessions whose EnquiryCategory is missing or empty are dropped here, so they
                // count in no slice. The first ToList materializes the query before the rows are
                // wrapped.
                var baseData = DashboardData.Instance.GetQueueSessionDetailsWithTags(p.QueueIds, p.StartTime, p.EndTime)
                    .Where(s => !String.IsNullOrEmpty(s.SeekerData.Get("EnquiryCategory")))
                    .ToList()
                    .Select(s => new ApacGridRow(s))
                    .ToList();

                string title = "Sessions by Enquiry Category between " + p.StartTimeFormatted + " and " + p.EndTimeFormatted;

                // Tallies sessions per category; for the categories A, A, B the result is {A: 2,
                // B: 1}.
                var data = new Dictionary<string, int>();
                foreach (var r in baseData)
                {
                    if (data.ContainsKey(r.EnquiryCategory))
                    {
                        data[r.EnquiryCategory]++;
                    }
                    else
                    {
                        data.Add(r.EnquiryCategory, 1);
                    }
                }

                // Each slice's link carries the queue ids, the range and the category as the
                // filter value that DrillDown matches exactly.
                var chart = new Chart(ChartInfo.IntData(title), data
                    .Select(kv =>
                        new ChartData(kv.Key, kv.Value.ToString(CultureInfo.InvariantCulture),
                            this.DrilldownLink(queueIdStr, p.StartTime, p.EndTime, kv.Key)))
                    .ToArray())
                { LeaveLabelsAlone = true };
                // CSV output gets headings for the label and count columns.
                if (p.IsCsv)
                {
                    chart.CsvHeadings.Add("Enquiry Category");
                    chart.CsvHeadings.Add("Chat Sessions");
                }

                return chart;
            }
        }



        /// <summary>
        /// Rebuilds a slice's session list from the link parameters, keeping exact category
        /// matches, and renders it as an on-screen grid.
        /// </summary>
        public GridResult DrillDown(string parameters)
        {
            var args = new DrillDownArgs2(parameters);
            var sessions = DashboardData.Instance.GetQueueSessionDetailsWithTags(args.Ids, args.StartTime, args.EndTime)
                .Where(s => s.SeekerData.Get("EnquiryCategory") == args.FilterParam)
                .ToList()
                .Select(s => new ApacGridRow(s))
                .ToList();
            return DetailsWithMetadata.MakeGrid(sessions, false);
        }
    }

    /// <summary>
    /// Pie chart with one slice per category-and-type pair, colored so that the slices of one
    /// category share a hue.
    /// </summary>
    public class ChatsByEnquiryCategoryAndType : IQueueReport, IDrillDownReport
    {
        /// <summary>
        /// RGB color whose channels are clamped to 0–255 on construction, so scaling by a negative
        /// or large factor still gives a valid channel.
        /// </summary>
        private class Color
        {
            public static readonly Color KellyGreen = new Color(168, 225, 12);
            public static readonly Color Yellow = new Color(255, 219, 21);
            public static readonly Color Coral = new Color(255, 87, 101);
            public static readonly Color Violet = new Color(138, 111, 223);
            public static readonly Color Teal = new Color(1, 222, 230);

            public Color(int r, int g, int b)
            {
                R = Math.Min(255, Math.Max(0, r));
                G = Math.Min(255, Math.Max(0, g));
                B = Math.Min(255, Math.Max(0, b));
            }

            public int R { get; set; }
            public int G { get; set; }
            public int B { get; set; }

            /// <summary>
            /// Two uppercase hex digits per channel; Coral (255, 87, 101) gives #FF5765.
            /// </summary>
            public string ToHex()
            {
                return $"#{R:X2}{G:X2}{B:X2}";
            }

            /// <summary>
            /// Multiplies each channel and truncates toward zero, so a factor below 1 darkens the
            /// color.
            /// </summary>
            public Color Scale(double percent)
            {
                return new Color((int)(R * percent), (int)(G * percent), (int)(B * percent));
            }

            public static Color operator *(Color a, double percent)
            {
                return a.Scale(percent);
            }
        }

        /// <summary>
        /// Base hues are used in this order, one per category group; the sixth category wraps back
        /// to Yellow.
        /// </summary>
        private static readonly Color[] Colors =
        {
            Color.Yellow,
            Color.Coral,
            Color.Teal,
            Color.Violet,
            Color.KellyGreen,
        };


        public string Title
        {
            get { return "Chats by Enquiry Category & Type"; }
        }

        public string ChartType
        {
            get { return "pie3d"; }
        }

        public bool StartOnly
        {
            get { return false; }
        }

        public ReportCategory Category
        {
            get { return ReportCategory.ChatAnalytics; }
        }

        public ChartBase Queue(ReportParams p)
        {
            using (DataExtensions.GetContext())
            {
                var queueIdStr = p.QueueIds.ConcatQueueIds();
                // Sessions with no category are excluded, but sessions with no type are kept.
                var baseData = DashboardData.Instance.GetQueueSessionDetailsWithTags(p.QueueIds, p.StartTime, p.EndTime)
                    .Where(s => !String.IsNullOrEmpty(s.SeekerData.Get("EnquiryCategory")))
                    .ToList()
                    .Select(s => new ApacGridRow(s))
                    .ToList();

                var title = $"Sessions by Enquiry Category & Type between {p.StartTimeFormatted} and {p.EndTimeFormatted}";

                var data = new Dictionary<string, int>();
                foreach (var r in baseData)
                {
                    // A missing type still yields a key such as "Billing - ", which DrillDown
                    // relies on when it compares against an empty type.
                    var key = $"{r.EnquiryCategory} - {r.EnquiryType}";
                    if (data.ContainsKey(key))
                    {
                        data[key]++;
                    }
                    else
                    {
                        data.Add(key, 1);
                    }
                }

                // Sorting by label places all pairs of one category next to each other, which the
                // coloring loop depends on.
                var chartData = data
                    .Select(kv => new ChartData(kv.Key, kv.Value.ToString(CultureInfo.InvariantCulture), this.DrilldownLink(queueIdStr, p.StartTime, p.EndTime, kv.Key)))
                    .OrderBy(r => r.Label)
                    .ToArray();

                // Category of the first slice, or null when there are no slices; in that case the
                // loop below does not run.
                var currentCategory = chartData.FirstOrDefault()?.Label?.Split(new[] { " - " }, StringSplitOptions.RemoveEmptyEntries)
                    .FirstOrDefault();
                var colorIndex = 0;
                var alpha = 1.0;

                // Slices of one category share a base color, each 0.1 darker than the one before,
                // and a new category moves to the next color at full strength. For example,
                // "Billing - A", "Billing - B" and "Returns - X" get #FFDB15, then Yellow*0.9 =
                // #E5C512, then Coral #FF5765.
                foreach (var r in chartData)
                {
                    var label = r.Label;
                    if (label.StartsWith(currentCategory))
                    {
                        r.Color = (Colors[colorIndex] * alpha).ToHex();
                        // From a category's eleventh type onward the factor is near zero or
                        // negative and is clamped to 0, so those slices are black.
                        alpha -= 0.1;
                    }
                    else
                    {
                        colorIndex = (colorIndex + 1) % Colors.Length;
                        currentCategory = label.Split(new[] { " - " }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
                        alpha = 1.0;
                        r.Color = (Colors[colorIndex] * alpha).ToHex();
                        alpha -= 0.1;
                    }
                }

                var chart = new Chart(ChartInfo.IntData(title), chartData) { LeaveLabelsAlone = true };
                if (p.IsCsv)
                {
                    chart.CsvHeadings.Add("Enquiry Category & Type");
                    chart.CsvHeadings.Add("Chat Sessions");
                }

                return chart;
            }
        }

        /// <summary>
        /// Turns a "category - type" slice label back into the two values and lists the sessions
        /// matching both.
        /// </summary>
        public GridResult DrillDown(string parameters)
        {
            var args = new DrillDownArgs2(parameters);
            var sessions = DashboardData.Instance.GetQueueSessionDetailsWithTags(args.Ids, args.StartTime, args.EndTime).ToList();

            // Splitting with None keeps a trailing empty part, so "Billing - " gives the type "",
            // which matches a null type through the ?? below. A label with no separator gives the
            // same text as both category and type.
            var categoryAndType = args.FilterParam.Split(new[] { " - " }, StringSplitOptions.None);
            var category = categoryAndType.FirstOrDefault();
            var enquiryType = categoryAndType.LastOrDefault();

            // The type comes from the EnquiryTypeSelect key, the same key that
            // ApacGridRow.EnquiryType reads.
            sessions = sessions.Where(s => s.SeekerData.Get("EnquiryCategory") == category && (s.SeekerData.Get("EnquiryTypeSelect") ?? "") == enquiryType).ToList();
            
            return DetailsWithMetadata.MakeGrid(sessions
                .Select(s => new ApacGridRow(s))
                .ToList(), false);
        }
    }

    /// <summary>
    /// Grid of sessions with enquiry details; its MakeGrid also renders the drill-downs of both pie
    /// charts.
    /// </summary>
    public class DetailsWithMetadata : IQueueReport
    {
        /// <summary>
        /// Each label pairs a column heading with the name of the ApacGridRow property it reads.
        /// </summary>
        public static readonly GridLabel CountrySelect = new GridLabel("Country", "Country");
        public static readonly GridLabel EnquiryCategory = new GridLabel("Enquiry Category", "EnquiryCategory");
        public static readonly GridLabel EnquiryType = new GridLabel("Enquiry Type", "EnquiryType");
        public static readonly GridLabel PartNumber = new GridLabel("Part Number", "PartNumber");
        public static readonly GridLabel OrderNumber = new GridLabel("Order Number", "OrderNumber");
        public static readonly GridLabel BranchCode = new GridLabel("Branch Code", "EnquiryBranchCode");

        public string Title
        {
            get { return "Chat Sessions with Enquiry Details"; }
        }

        public string ChartType
        {
            get { return "extjsgrid"; }
        }

        public bool StartOnly
        {
            get { return false; }
        }

        public ReportCategory Category
        {
            get { return ReportCategory.ChatAnalytics; }
        }

        public ChartBase Queue(ReportParams p)
        {
            // Lists the same sessions the pies count: those with a non-empty category.
            var sessions = DashboardData.Instance.GetQueueSessionDetailsWithTags(p.QueueIds, p.StartTime, p.EndTime)
                .Where(s => !String.IsNullOrEmpty(s.SeekerData.Get("EnquiryCategory")))
                .ToList()
                .Select(s => new ApacGridRow(s))
                .ToList();
            return MakeGrid(sessions, p.IsCsv, p.Offset);
        }

        /// <summary>
        /// The branches differ in three ways. Details links are added to rows only for on-screen
        /// grids. The ID column is a CSV copy in CSV output. The offset is used only for CSV.
        /// </summary>
        public static GridResult MakeGrid(List<ApacGridRow> sessions, bool isCsv, TimeZoneInfo offset = null)
        {
            GridLabel[] labels;
            if (!isCsv)
            {
                sessions.AddDetailsLinks();
                labels = new[]
                {
                    GridHelpers.ID,
                    GridHelpers.DetailsLink,
                    GridHelpers.SessionStarted,
                    GridHelpers.SessionEnded,
                    GridHelpers.State,
                    GridHelpers.SeekerName,
                    GridHelpers.SeekerEmail,
                    GridHelpers.AgentName,
                    GridHelpers.Question,
                    GridHelpers.ProblemTag,
                    CountrySelect,
                    BranchCode,
                    EnquiryType,
                    PartNumber,
                    OrderNumber,
                    EnquiryCategory
                };
            }
            else
            {
                // A missing offset means UTC, which leaves the times unchanged below.
                offset = offset ?? TimeZoneInfo.Utc;
                labels = new[]
                {
                    GridHelpers.ID.CopyWith(isCsv: true),
                    GridHelpers.DetailsLink,
                    GridHelpers.SessionStarted,
                    GridHelpers.SessionEnded,
                    GridHelpers.State,
                    GridHelpers.SeekerName,
                    GridHelpers.SeekerEmail,
                    GridHelpers.AgentName,
                    GridHelpers.Question,
                    GridHelpers.ProblemTag,
                    CountrySelect,
                    BranchCode,
                    EnquiryType,
                    PartNumber,
                    OrderNumber,
                    EnquiryCategory
                };
            }

            // Runs after the offset default. CSV times are shifted to the chosen zone, while
            // on-screen grids keep UTC times.
            AdjustTimezonesForSessions(isCsv, offset, sessions);

            // The full row count is passed as the total.
            return GridHelpers.CreateGrid(labels, sessions, sessions.Count);
        }

        /// <summary>
        /// Converts each row's start time, and its end time when set, from UTC to the target zone
        /// in place. The isCsv test comes first, so the null offset allowed on the on-screen path
        /// is never used.
        /// </summary>
        private static void AdjustTimezonesForSessions(bool isCsv, TimeZoneInfo offset, List<ApacGridRow> sessions)
        {
            if (isCsv && !offset.Equals(TimeZoneInfo.Utc))
            {
                foreach (var session in sessions)
                {
                    session.SessionStartTime = TimeZoneInfo.ConvertTime(session.SessionStartTime, TimeZoneInfo.Utc, offset);
                    if (session.SessionEndTime != null)
                    {
                        session.SessionEndTime = TimeZoneInfo.ConvertTime(session.SessionEndTime.Value, TimeZoneInfo.Utc, offset);
                    }
                }
            }
        }
    }
}
