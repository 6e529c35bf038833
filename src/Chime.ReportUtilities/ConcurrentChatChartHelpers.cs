/*
 * Turns per-interval chat counts into percentage series for a chart, and finds which chat sessions
 * overlap in time; the two helpers share no state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using DataLayer.DTOs.Report;
using Chime.Utils;

namespace Chime.ReportUtilities
{
    public class ConcurrentChatData
    {
        public string Label { get; private set; }
        public int TotalChats { get; private set; }
        public int ConcurrentChats { get; private set; }
        public int SingleChats { get; private set; }

        public ConcurrentChatData(string label, int total, int concurrent, int single)
        {
            Label = label;
            TotalChats = total;
            ConcurrentChats = concurrent;
            SingleChats = single;
        }
    }

    public static class ConcurrentChatChartHelpers
    {
        /// <summary>
        /// Builds two series with one string per interval, in input order and in the invariant
        /// culture; 3 concurrent of 4 total gives 75, while a total of zero or less gives "0"
        /// instead of dividing.
        /// </summary>
        public static Dictionary<string, List<string>> FormatConcurrentChatChartSeries(List<ConcurrentChatData> concurrentIntervals)
        {
            return new Dictionary<string, List<string>>()
            {
                {"Concurrent Chat %", concurrentIntervals.Select(kv => kv.TotalChats <= 0 ? "0" : (((decimal)kv.ConcurrentChats / kv.TotalChats) * 100m).ToString(CultureInfo.InvariantCulture)).ToList()},
                {"Single Chat %", concurrentIntervals.Select(kv => kv.TotalChats <= 0 ? "0" : (((decimal) kv.SingleChats/kv.TotalChats) * 100m).ToString(CultureInfo.InvariantCulture)).ToList()},
            };
        }

        public static HashSet<DateTimeInterval> CalculateOverlappingSessions(IReadOnlyList<DateTimeInterval> chats)
        {
            // Sorting by start means chat2.Start is never before chat1.Start, so chat1.End running
            // past chat2.Start is enough to prove an overlap.
            chats = chats.OrderBy(i => i.Start).ThenBy(i => i.End).ToList();
            var overlappingChats = new HashSet<DateTimeInterval>();
            for (var i = 0; i < chats.Count; i++)
            {
                var chat1 = chats[i];
                // Every later chat is compared, not just the next one. For 1-3, 2-4 and 5-6, only
                // the first two are returned. An end that equals a later start does not count as
                // an overlap.
                for (var j = i + 1; j < chats.Count; j++)
                {
                    var chat2 = chats[j];
                    if (chat1.End <= chat2.Start) //found a pair that doesn't overlap. skip.
                    {
                        continue;
                    }
                    //since they're ordered by start time, found a pair that overlaps.
                    overlappingChats.Add(chat1);
                    // A chat that overlaps several others is stored once, by the set's equality
                    // for DateTimeInterval.
                    overlappingChats.Add(chat2);
                }
            }
            return overlappingChats;
        }
    }
}
