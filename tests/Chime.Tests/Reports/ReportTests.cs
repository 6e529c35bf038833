/*
 * Tests the queue reports against the test database. Sessions are logged through TestQueue and
 * their rows are then edited directly through the data context. Each report is built from
 * ReportParams and rendered as CSV. The CSV is split on CRLF, and the rows after the heading line
 * are compared with expected text. Sharing the "Settings" collection keeps xUnit from running
 * these tests in parallel with the other tests that change the shared settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Chime.Enums;
using Chime.FusionCharts;
using Chime.ReportUtilities;
using Chime.Tests.DataLayer;
using DataLayer;
using DataLayer.Data;
using Xunit;

namespace Chime.Tests.Reports
{
    [Collection("Settings")]
    public class ReportTests
    {
        /// <summary>
        /// Runs "Chat Statistics by Date" as CSV the way ReportModule does (Nancy's query and route value, the report
        /// found by its class name): the days are those of the viewer's time zone, not UTC days.
        /// </summary>
        [Fact]
        public void ChatStatisticsByDateCountsTheViewersDays()
        {
            var queue = new TestQueue();
            // These start times are read as UTC. New York is at UTC-4 in mid-March 2026, so 02:00
            // on the 11th UTC is 22:00 on the 10th locally. The viewer's days therefore hold 2 and
            // 1 sessions, where UTC days would hold 1 and 2.
            var starts = new[] { new DateTime(2026, 3, 10, 14, 0, 0), new DateTime(2026, 3, 11, 2, 0, 0), new DateTime(2026, 3, 11, 15, 0, 0) };
            // The lambda ignores its argument: the array only fixes how many answered sessions are
            // logged, and their times are overwritten below.
            var guids = starts.Select(s => queue.LogAnsweredSession("Printer jam", "Open tray 2")).ToList();
            using (var db = DataExtensions.GetContext())
            {
                for (var i = 0; i < starts.Length; i++)
                {
                    // The logged start time is replaced by the fixed one and the session is marked
                    // Closed; none of this reaches the database until SubmitChanges.
                    var session = db.Sessions.Single(s => s.SessionsGUID == guids[i]);
                    session.SessionStartTime = starts[i];
                    session.SeekerStatus = SeekerState.Closed;
                }
                db.SubmitChanges();
            }

            // The start and stop carry the -04:00 offset and span exactly the two local days.
            // Values are strings, as Nancy hands them from a query string.
            var query = new Nancy.DynamicDictionary();
            query["start"] = "2026-03-10T00:00:00-04:00";
            query["stop"] = "2026-03-12T00:00:00-04:00";
            query["queueId"] = queue.QueueId.ToString();
            query["zone"] = "America/New_York";
            dynamic route = new Nancy.DynamicDictionary();
            // ReportParams derives IsCsv from this action name. It also derives the
            // BaseChartAction that is matched against class names below.
            route["chartAction"] = "ChatStatisticsSummaryByDatecsv";
            dynamic request = query;
            ReportParams p = new ReportParams(request, route.chartAction);
            // Single throws unless exactly one type in the assembly has that name. The report is
            // built with its parameterless constructor.
            var report = typeof(IQueueReport).Assembly.GetTypes().Where(t => t.Name == p.BaseChartAction).Select(t => (IQueueReport)Activator.CreateInstance(t)).Single();

            // Skip(1) drops the heading line, and RemoveEmptyEntries drops the empty piece after
            // the trailing CRLF.
            var rows = report.Queue(p).ToCsv().Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries).Skip(1);

            Assert.True(p.IsCsv);
            Assert.Equal(new[]
            {
                "2026-Mar-10,2,2,2,0,0,100.00,100.00,0.00,0.00,00:03:00,00:00:20,00:00:00",
                "2026-Mar-11,1,1,1,0,0,100.00,100.00,0.00,0.00,00:03:00,00:00:20,00:00:00",
                "Totals,3,3,3,0,0,100.00,100.00,0.00,0.00,00:03:00,00:00:20,00:00:00"
            }, rows);
        }

        /// <summary>Queue Availability shows an always-on queue that logged no availability as online.</summary>
        [Fact]
        public void QueueAvailabilityShowsAnAlwaysOnQueueOnline()
        {
            var queue = new TestQueue();
            // Sets the queue's schedule before the report runs; no availability is logged for the
            // queue afterwards.
            QueueData.Instance.SetScheduleForQueue(queue.QueueId, false, null, true);
            // A whole UTC day two days back, from its midnight to the next.
            var day = DateTime.UtcNow.Date.AddDays(-2);

            var csv = new Chime.Reports.Basic.QueueAvailability().Queue(new ReportParams(new Dictionary<string, object> { ["start"] = day, ["stop"] = day.AddDays(1), ["queueId"] = queue.QueueId }, "QueueAvailabilitycsv")).ToCsv();

            // Takes the second column of each data row; the report must give exactly two rows and
            // both must read Online.
            Assert.Equal(new[] { "Online", "Online" }, csv.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries).Skip(1).Select(r => r.Split(',')[1]));
        }

        /// <summary>A grid's CSV has the same columns in its heading and its rows: no link column, no hidden one.</summary>
        [Fact]
        public void GridCsvRowsMatchItsHeading()
        {
            // The ID column is hidden and DetailsLink is a link column. Only the Name column,
            // headed "Guest", should reach the CSV.
            var grid = GridHelpers.CustomGrid(new List<Row> { new Row { id = 7, DetailsLink = "<button/>", Name = "Ada" } },
                new[] { GridHelpers.ID.CopyWith(hidden: true), GridHelpers.DetailsLink, new GridLabel("Guest", "Name") });

            Assert.Equal("Guest\r\nAda\r\n", grid.ToCsv());
        }

        /// <summary>
        /// Its property names are the ones the grid's columns bind to.
        /// </summary>
        private class Row
        {
            public int id { get; set; }
            public string DetailsLink { get; set; }
            public string Name { get; set; }
        }
    }
}
