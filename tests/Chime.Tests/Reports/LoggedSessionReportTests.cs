using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Chime.Enums;
using SessionState = Chime.Enums.SessionState;
using Chime.FusionCharts;
using Chime.ReportUtilities;
using Chime.Reports.Agent;
using Chime.Reports.Basic;
using Chime.Reports.Performance;
using Chime.Seeker;
using Chime.Tests.DataLayer;
using ChimeSH.Model.Reporting;
using DataLayer;
using DataLayer.Data;
using DataLayer.DTOs;
using Microsoft.Owin.Hosting;
using Xunit;

namespace Chime.Tests.Reports
{
    [Collection("Settings")]
    public class LoggedSessionReportTests
    {
        /// <summary>
        /// Logs an agent's presence and four sessions as the queue host does (answered on a bucket boundary,
        /// declined, ignored, killed by a manager), then reads the figures of the reports over them.
        /// </summary>
        [Fact]
        public async Task ReportFiguresMatchTheLoggedSessions()
        {
            var queue = new TestQueue();
            var log = SessionLoggingData.Instance;
            var now = DateTime.UtcNow.AddHours(-2);
            var hour = new DateTime(now.Year, now.Month, now.Day, now.Hour, 0, 0, DateTimeKind.Utc);
            var managerId = AdminData.Instance.GetExpertID(queue.CreatorUri);

            log.LogAvailabilityEventsInQueue(new[] { new ExpertStatusChangedEventArgs(queue.QueueId, queue.AgentId, true, PresenceAvailability.Available) });
            log.LogAvailabilityEventsInQueue(new[] { new ExpertStatusChangedEventArgs(queue.QueueId, queue.AgentId, false, PresenceAvailability.Offline) });
            var answered = LogSession(queue, s => { log.LogExpertAccept(s, queue.AgentUri, TimeSpan.FromSeconds(20)); log.LogConnectedTime(s, TimeSpan.FromMinutes(3)); }, SessionState.Completed);
            var declined = LogSession(queue, s => log.LogExpertDecline(s, queue.AgentUri, ExpertResponse.Decline), SessionState.Dropped);
            var ignored = LogSession(queue, s => log.LogExpertDecline(s, queue.AgentUri, ExpertResponse.Ignore), SessionState.TimedOut);
            var killed = LogSession(queue, s => { log.LogExpertAccept(s, queue.AgentUri, TimeSpan.FromSeconds(20)); log.LogConnectedTime(s, TimeSpan.FromMinutes(2)); }, SessionState.Disconnected);
            log.LogSessionKilledBy(killed, managerId);
            using (var db = DataExtensions.GetContext())
            {
                var presences = db.QueueAgentAvailabilities.Where(a => a.QueueID == queue.QueueId).OrderBy(a => a.ID).ToList();
                presences[0].Timestamp = hour.AddMinutes(10);
                presences[1].Timestamp = hour.AddMinutes(40);
                var guids = new[] { answered, declined, ignored, killed };
                for (var i = 0; i < guids.Length; i++)
                {
                    db.Sessions.Single(s => s.SessionsGUID == guids[i]).SessionStartTime = hour.AddMinutes(15 + 5 * i).AddSeconds(i == 0 ? 0 : 7);
                }
                db.SubmitChanges();
            }

            var p = ReportParams.Create(queue.QueueId, hour, hour.AddHours(1));
            var agentName = queue.AgentUri.Substring(4).Split('@')[0] + " Tester";
            var availability = Series(new AvailableVsChatDuration().Queue(p), agentName);
            var declines = Series(new AbandonedByAgent().Queue(p), agentName);
            var accepted = Series(new AbandonedVsAcceptedByAgent().Queue(p), agentName)[0].Link;
            var operation = ReportDownloadManager.Instance.QueueDrilldownRequest(accepted.Split(new[] { "drillDown-" }, StringSplitOptions.None)[1] + ";csv", new AbandonedVsAcceptedByAgent().DrillDown);
            var csv = ((DrilldownRequest)ReportDownloadManager.Instance.GetReport(operation)).ResultTask.Result.ToCsv();
            string analytics;
            var url = "http://127.0.0.1:18110/Chime/";
            var options = new StartOptions();
            options.Urls.Add(url);
            using (WebApp.Start<ChimeSH.Startup.Startup>(options))
            using (var client = new HttpClient { BaseAddress = new Uri(url) })
            {
                analytics = await client.GetStringAsync("Report/GetQueueTextAnalyticsReports");
            }

            // available and in-chat seconds, declines, killed chats, inbound chats, CSV drill-down rows, Analytics listed
            Assert.Equal("1800 300 2 1 4 2 True True", string.Join(" ", new object[]
            {
                availability[0].Value, availability[1].Value, declines[0].Value,
                ((GridResult)new KilledByManager().Queue(p)).data.Count(),
                ((MultiSeriesChart)new NumInboundChats().Queue(p)).Datasets[0].Data.Sum(d => int.Parse(d.Value)),
                csv.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries).Length - 1,
                analytics.Contains("/Report/MostCommonQuestions\""), analytics.Contains("/Report/GuestSentimentScoresBySession\"")
            }));
        }

        private static ChartDataSetValue[] Series(ChartBase chart, string agent)
        {
            var multi = (MultiSeriesChart)chart;
            var index = Array.FindIndex(multi.Categories[0].Labels, l => l.Label == agent);
            return multi.Datasets.Select(d => d.Data[index]).ToArray();
        }

        private static string LogSession(TestQueue queue, Action<int> routing, SessionState end)
        {
            var guid = Guid.NewGuid().ToString();
            var seeker = SeekerFactory.CreateSeeker("guest@web.chime.test", new System.Collections.Generic.Dictionary<string, string>
            {
                { "webVisitor", "true" }, { "firstName", "Grace" }, { "lastName", "Guest" }, { "email", "grace@example.com" }, { "question", "Printer jam" }
            });
            var log = SessionLoggingData.Instance;
            seeker.SetSeekerId(log.LogCreateOrUpdateSeeker(seeker));
            var sessionId = log.LogCreateSession(queue.QueueId, guid, seeker);
            routing(sessionId);
            log.LogSessionState(sessionId, (int)end);
            log.LogSessionEnd(sessionId);
            return guid;
        }
    }
}
