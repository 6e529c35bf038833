/*
 * Counts chats by the locale in each session's metadata and shows them as a multi-series column
 * chart, with one series per locale and one category per queue. A drill-down then lists the
 * sessions behind any bar. Global loops over the requested queues and Queue handles one, but both
 * parse session metadata, turn it into counts with GetLocaleCounts, and let BuildChartData append
 * one value and drill-down link per locale to a shared series dictionary. GetLocaleCounts also
 * adds locales like en-us into a two-letter language total, so both appear as series. DrillDown
 * turns a link's locale key back into a filter over the reloaded sessions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Chime.FusionCharts;
using Chime.ReportUtilities;
using Chime.Utils;

namespace Chime.Reports.Analytics
{
    public class ChatsByLocaleTag : IQueueReport, IDrillDownReport, IGlobalReport
    {
        /// <summary>
        /// Key for sessions with no locale. It is shown as Not Specified but stays the key in
        /// drill-down links, where DrillDown turns it back into a filter for empty locales.
        /// </summary>
        private const string NoneLanguageSentinel = "none";

        public string Title
        {
            get { return "Chats by Locale Tag"; }
        }

        public string ChartType
        {
            get { return "mscolumn2d"; }
        }

        public bool StartOnly
        {
            get { return false; }
        }

        public ReportCategory Category
        {
            get { return ReportCategory.Qualitative; }
        }

        public ChartBase Global(ReportParams p)
        {
            // Maps each series name to one (value, drill-down link) pair per queue, in the same
            // order as categories.
            var data = new Dictionary<string, List<Tuple<string, string>>>();
            var categories = new List<string>();

            using (var context = DataLayer.Data.DataExtensions.GetContext())
            {
                foreach (var queueId in p.QueueIds)
                {
                    var queueName = DataLayer.QueueData.Instance.GetQueueName(queueId);
                    categories.Add(queueName);

                    // ToList pulls the MetaData strings from the database before
                    // SeekerDataDictionary parses them in memory.
                    var localeCounts = GetLocaleCounts(
                        (from s in context.Sessions
                         where s.QueueID == queueId &&
                               s.SessionStartTime >= p.StartTime &&
                               s.SessionStartTime <= p.EndTime
                         select s.MetaData)
                        .ToList()
                        .Select(s => new SeekerDataDictionary(s)));

                    // categories.Count - 1 is this queue's index, which BuildChartData uses to pad
                    // series to equal length.
                    BuildChartData(p, queueId, categories.Count - 1, localeCounts, data);
                }
            }

            var chart = new MultiSeriesChart(
                new ChartInfo(Title + " between " + p.StartTimeFormatted + " and " + p.EndTimeFormatted, "", "", 1),
                categories,
                data)
            {
                LeaveLabelsAlone = true,
                LabelHeader = "Queue"
            };

            return chart;
        }

        public ChartBase Queue(ReportParams p)
        {
            var data = new Dictionary<string, List<Tuple<string, string>>>();

            using (var context = DataLayer.Data.DataExtensions.GetContext())
            {
                var localeCounts = GetLocaleCounts(
                    (from s in context.Sessions
                     where s.QueueID == p.QueueId &&
                           s.SessionStartTime >= p.StartTime &&
                           s.SessionStartTime <= p.EndTime
                     select s.MetaData)
                    .ToList()
                    .Select(s => new SeekerDataDictionary(s)));

                // A single queue gives index 0, so no padding is ever needed.
                BuildChartData(p, p.QueueId, 0, localeCounts, data);
            }

            var queueName = DataLayer.QueueData.Instance.GetQueueName(p.QueueId);

            var chart = new MultiSeriesChart(
                new ChartInfo(Title + " between " + p.StartTimeFormatted + " and " + p.EndTimeFormatted, "", "", 1),
                new[] { queueName },
                data)
            {
                LeaveLabelsAlone = true,
                LabelHeader = "Queue"
            };

            return chart;
        }

        /// <param name="index">the queue's place among the chart's queues: a locale first seen here gets a 0 for
        /// each queue before it, and a locale this queue lacks a 0 for it</param>
        void BuildChartData(ReportParams p, int queueId, int index, Dictionary<string, int> locales,
            Dictionary<string, List<Tuple<string, string>>> data)
        {
            // Series first created for this queue are added in alphabetical key order.
            foreach (var localeCount in locales.OrderBy(l => l.Key))
            {
                // Only the series name changes; the link below still carries the raw key, so the
                // none key reaches DrillDown.
                var localegroup = localeCount.Key == NoneLanguageSentinel ? "Not Specified" : localeCount.Key;

                if (!data.ContainsKey(localegroup))
                {
                    // For example, a locale first seen at the third queue (index 2) starts with
                    // two zero entries without links, and its own count is then appended.
                    data[localegroup] = Enumerable.Repeat(new Tuple<string, string>("0", null), index).ToList();
                }

                data[localegroup]
                    .Add(new Tuple<string, string>(localeCount.Value.ToString(),
                        this.DrilldownLink(queueId.ToString(), p.StartTime, p.EndTime, localeCount.Key)));
            }

            // After this queue's pass each series should hold index + 1 entries, and those still
            // at index lack this locale, so they get a 0. For example, at index 1 a series holding
            // only queue 0's value is padded to 2.
            foreach (var series in data.Values.Where(s => s.Count == index))
            {
                series.Add(new Tuple<string, string>("0", null));
            }
        }

        /// <summary>
        /// Groups the metadata/seeker data by locale as per the grouping by given in the
        /// rules for this statistic.
        /// </summary>
        /// <param name="seekerData">The metadata/seeker data to be grouped.</param>
        /// <returns>Maps each locale to its count in the queue over the specified time frame.</returns>
        static Dictionary<string, int> GetLocaleCounts(IEnumerable<SeekerDataDictionary> seekerData)
        {
            var localeCounts = seekerData
                .Select(sd =>
                    {
                        var locale = sd.Get("locale");

                        // Only locales with a hyphen at position three, such as en-US, are
                        // lowered, to en-us; other locales keep their case.
                        if (locale.Length > 2 && locale[2] == '-')
                        {
                            locale = locale.ToLowerInvariant();
                        }
                        
                        // Empty locales all count under the none sentinel.
                        return String.IsNullOrEmpty(locale) ? NoneLanguageSentinel : locale;
                    })
                .GroupBy(s => s)
                .ToDictionary(r => r.Key, r => r.Count());

            // Iterates over a copy of the keys because the loop adds language keys. For example,
            // en-us 3, en-gb 2 and en 1 become en 6, while en-us and en-gb keep 3 and 2, so the
            // language total includes its regional chats.
            foreach (var locale in localeCounts.Keys.ToList())
            {
                if (locale.Length > 2 && locale[2] == '-')
                {
                    var language = locale.Substring(0, 2).ToLowerInvariant();

                    if (!localeCounts.ContainsKey(language))
                    {
                        localeCounts[language] = 0;
                    }

                    localeCounts[language] += localeCounts[locale];
                }
            }

            return localeCounts;
        }

        public GridResult DrillDown(string parameters)
        {
            // Parse into args.
            var args = new DrillDownArgs2(parameters);

            // All states, so the list is not narrowed by session state.
            var state = DataLayer.SessionStateFilter.All;
            var sessions = DataLayer.DashboardData.Instance.GetQueueSessionDetailsWithTags(args.Ids, args.StartTime, args.EndTime, state);
            var locale = args.FilterParam;

            // Otherwise the match is a case-insensitive prefix, so the language key en lists en,
            // en-us and en-gb sessions, as GetLocaleCounts rolled them up, while en-us lists only
            // those.
            if (locale == NoneLanguageSentinel)
            {
                locale = string.Empty;
                sessions = sessions.Where(s => string.IsNullOrEmpty(s.Locale)).ToList();
            }
            else
                sessions = sessions.Where(s => s.Locale.StartsWith(locale, StringComparison.OrdinalIgnoreCase)).ToList();

            var grid = GridHelpers.LocaleGrid(sessions, false);

            // If there is more than one queue, add a queue name column.
            DrillDownHelpers.AddQueueNameColumnForGlobals(args.QueueIds.Length, sessions, grid);

            return grid;
        }
    }
}
