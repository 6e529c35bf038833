using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Chime.Enums;
using SessionState = Chime.Enums.SessionState;
using Chime.FusionCharts;
using Chime.ReportUtilities;
using Chime.Reports.Agent;
using Chime.Reports.Analytics;
using Chime.Reports.Basic;
using Chime.Reports.Bot;
using Chime.Reports.Global;
using Chime.Reports.Performance;
using Chime.Seeker;
using Chime.Tests.Bots;
using Chime.Tests.DataLayer;
using Chime.Tests.Web;
using ChimeSH.Model.Reporting;
using DataLayer;
using DataLayer.Data;
using DataLayer.DTOs;
using DataLayer.DTOs.Report;
using Xunit;

namespace Chime.Tests.Reports
{
    [Collection("Settings")]
    public class LoggedSessionReportTests
    {
        /// <summary>
        /// Logs an agent's presence and sessions as the queue host does (answered on a bucket boundary with an invited
        /// manager, declined, ignored, killed and completed by a manager, deflected at the end of an hour; one in a
        /// second queue), then reads the figures of the reports over them. A manager's Complete of a session that its
        /// agent ended, or of a dropped one, is neither recorded nor handed to the queue (which would log it Completed).
        /// </summary>
        [Fact]
        public async Task ReportFiguresMatchTheLoggedSessions()
        {
            var queue = new TestQueue();
            var other = new TestQueue();
            var log = SessionLoggingData.Instance;
            // Going back three hours keeps the two-hour report window, from hour to hour + 2,
            // wholly in the past.
            var now = DateTime.UtcNow.AddHours(-3);
            var hour = new DateTime(now.Year, now.Month, now.Day, now.Hour, 0, 0, DateTimeKind.Utc);
            var managerId = AdminData.Instance.GetExpertID(queue.CreatorUri);

            // The presence events are available, then offline, then offline. Their timestamps are
            // set below to :10, :40 and 27 hours before the hour.
            log.LogAvailabilityEventsInQueue(new[] { new ExpertStatusChangedEventArgs(queue.QueueId, queue.AgentId, true, PresenceAvailability.Available) });
            log.LogAvailabilityEventsInQueue(new[] { new ExpertStatusChangedEventArgs(queue.QueueId, queue.AgentId, false, PresenceAvailability.Offline) });
            log.LogAvailabilityEventsInQueue(new[] { new ExpertStatusChangedEventArgs(queue.QueueId, queue.AgentId, false, PresenceAvailability.Offline) });
            var answered = LogSession(queue, s =>
            {
                log.LogExpertAccept(s, queue.AgentUri, TimeSpan.FromSeconds(20));
                log.LogExpertAccept(s, queue.CreatorUri, null, ExpertResponse.WebInviteAccepted);
                log.LogConnectedTime(s, TimeSpan.FromMinutes(3));
                SentimentData.Instance.AddGuestAggregateSentimentScore(s, 0.6);
                SentimentData.Instance.AddGuestCommentSentimentScore(s, 2.0 / 3);
            }, SessionState.Completed);
            var declined = LogSession(queue, s => { log.LogExpertDecline(s, queue.AgentUri, ExpertResponse.Decline); log.LogWaitTime(s, TimeSpan.FromSeconds(40)); }, SessionState.Dropped);
            var ignored = LogSession(queue, s => log.LogExpertDecline(s, queue.AgentUri, ExpertResponse.Ignore), SessionState.TimedOut);
            var killed = LogSession(queue, s => { log.LogExpertAccept(s, queue.AgentUri, TimeSpan.FromSeconds(20)); log.LogConnectedTime(s, TimeSpan.FromMinutes(2)); }, SessionState.Disconnected);
            log.LogSessionKilledBy(killed, managerId);
            var completed = LogSession(queue, s => { log.LogExpertAccept(s, queue.AgentUri, TimeSpan.FromSeconds(20)); log.LogConnectedTime(s, TimeSpan.FromMinutes(1)); }, SessionState.Connected);
            var endedByAgent = LogSession(queue, s => { }, SessionState.Completed);
            var deflected = LogSession(queue, s => { }, SessionState.Deflected);
            var abroad = LogSession(other, s => { }, SessionState.Dropped, "fr-FR");
            var deflectedThere = LogSession(other, s => { }, SessionState.Deflected, deflectionReason: "NoAgents");
            var atStop = LogSession(queue, s => { }, SessionState.Dropped);
            using (var db = DataExtensions.GetContext())
            {
                var presences = db.QueueAgentAvailabilities.Where(a => a.QueueID == queue.QueueId).OrderBy(a => a.ID).ToList();
                presences[0].Timestamp = hour.AddMinutes(10);
                presences[1].Timestamp = hour.AddMinutes(40);
                presences[2].Timestamp = hour.AddHours(-27);
                // endedByAgent and atStop are left out here; atStop's start is set separately, and
                // endedByAgent keeps the time it was logged.
                var guids = new[] { answered, declined, ignored, killed, completed, deflected, abroad, deflectedThere };
                for (var i = 0; i < guids.Length; i++)
                {
                    // Starts are 5 minutes apart from :15, and all but the first are 7 s late.
                    // Only the answered chat sits on a bucket boundary; for example, i = 1 gives
                    // :20:07.
                    db.Sessions.Single(s => s.SessionsGUID == guids[i]).SessionStartTime = hour.AddMinutes(15 + 5 * i).AddSeconds(i == 0 ? 0 : 7);
                }
                // Being 3 ms before the hour ends keeps this chat in the first hour.
                db.Sessions.Single(s => s.SessionsGUID == deflected).SessionStartTime = hour.AddHours(1).AddMilliseconds(-3);
                // This start falls exactly at the report's stop, so the window does not count it;
                // the next period, from hour + 2, counts 1.
                db.Sessions.Single(s => s.SessionsGUID == atStop).SessionStartTime = hour.AddHours(2);
                db.Sessions.Single(s => s.SessionsGUID == deflectedThere).SessionStartTime = hour.AddHours(2).AddMilliseconds(-3);
                // LogSessionEnd set an end time, which is cleared here.
                db.Sessions.Single(s => s.SessionsGUID == completed).SessionEndTime = null; // still open when the manager completes it
                db.Sessions.Single(s => s.SessionsGUID == endedByAgent).SessionEndTime = null; // the agent's /end, the guest's survey still open
                // The answered chat's guid serves as the bot's id.
                var bot = new BotRegistry { BotName = "Faq bot", BotId = answered, BotSecret = "", Description = "", CreatedUtc = hour };
                db.BotRegistries.InsertOnSubmit(bot);
                db.SubmitChanges();
                var session = db.Sessions.Single(s => s.SessionsGUID == answered);
                db.BotSessionDeflections.InsertOnSubmit(new BotSessionDeflection { SessionId = session.SessionID, QueueId = queue.QueueId, DeflectedByBotId = bot.ID, StartedTimestampUtc = hour.AddMinutes(15), TimestampUtc = hour.AddMinutes(15).AddSeconds(30) });
                db.SubmitChanges();
            }

            var p = ReportParams.Create(queue.QueueId, hour, hour.AddHours(2));
            var both = new ReportParams(new System.Collections.Generic.Dictionary<string, object> { ["start"] = hour, ["stop"] = hour.AddHours(2) }, "ChatsByLocaleTag_Global");
            both.QueueIds.AddRange(new[] { queue.QueueId, other.QueueId });
            var dayBefore = ReportParams.Create(queue.QueueId, hour.AddHours(-26), hour.AddHours(-2));
            var dayBeforeInKolkata = new ReportParams(new System.Collections.Generic.Dictionary<string, object> { ["start"] = dayBefore.StartTime, ["stop"] = hour.AddHours(-2), ["queueId"] = queue.QueueId, ["zone"] = "Asia/Kolkata" }, string.Empty);
            // Strips the first four characters and the domain from the URI and adds " Tester", to
            // match the chart's category label.
            var agentName = queue.AgentUri.Substring(4).Split('@')[0] + " Tester";
            var managerName = queue.CreatorUri.Substring(4).Split('@')[0] + " Tester";
            var availability = Series(new AvailableVsChatDuration().Queue(p), agentName);
            var declines = Series(new AbandonedByAgent().Queue(p), agentName);
            var accepted = Series(new AbandonedVsAcceptedByAgent().Queue(p), agentName);
            var operation = ReportDownloadManager.Instance.QueueDrilldownRequest(DrillDown(accepted[0]) + ";csv", new AbandonedVsAcceptedByAgent().DrillDown);
            var csv = ((DrilldownRequest)ReportDownloadManager.Instance.GetReport(operation)).ResultTask.Result.ToCsv();
            var performance = (GridResult)new ChatPerformanceByInterval().Queue(p);
            var hourly = (GridResult)new ChatStatisticsSummaryHourly().Queue(p);
            var deflections = (MultiSeriesChart)new DeflectedChatsByDeflectionType().Global(both);
            var overTarget = (MultiSeriesChart)new ChatsOverTargetASA().Queue(p);
            var invited = Series(new InvitedConversationsByAgent().Queue(p), managerName);
            var locales = (MultiSeriesChart)new ChatsByLocaleTag().Global(both);
            var french = locales.Datasets.Single(d => d.SeriesName == "fr").Data;
            string analytics;
            using (SignedInStartup.Start("http://127.0.0.1:18110/Chime/", queue))
            using (var client = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:18110/Chime/") })
            {
                analytics = await client.GetStringAsync("Report/GetQueueTextAnalyticsReports");
                (await client.PostAsync("Dashboard/CompleteSession", TeamsBotTests.Json(new { guid = completed }))).EnsureSuccessStatusCode();
                foreach (var guid in new[] { declined, endedByAgent })
                {
                    await client.PostAsync("Dashboard/CompleteSession", TeamsBotTests.Json(new { guid }));
                }
            }
            await Task.Delay(6000); // the state that IpcPipes.CompleteSession logs 5 s after a Complete
            using (var db = DataExtensions.GetContext())
            {
                // The agent had already ended this chat, so the manager's Complete logs no
                // Completed response for it.
                Assert.False(db.SessionExperts.Any(se => se.Session.SessionsGUID == endedByAgent && se.DeclineReason == (int)ExpertResponse.Completed));
                // The dropped chat keeps its state after the Complete.
                Assert.Equal((int)SessionState.Dropped, db.Sessions.Single(s => s.SessionsGUID == declined).SeekerStatus);
            }

            // available and in-chat seconds, declines, killed chats, inbound chats (none the day before), accepted chats
            // and their CSV drill-down rows, Analytics listed; then in turn:
            // incoming chats of the first hour (one at its last 3 ms); agent-answered bot chat seconds at 0:15;
            // the guest score shown; answered within ASA; the drill-down of the dropped chat's (empty) under-target
            // point; connected chats by queue; invited chats of the manager and the manager's accepted drill-down;
            // chats killed or completed by a manager (a Complete on an ended chat is not);
            // the French chats under each queue, linked; at the report's stop: the first hour's chats in the hourly
            // statistics (one at its last 3 ms); a chat at a day's end not in that day's last hour, which the next period counts;
            // the day-long offline span for a viewer in Kolkata; the manager's in-chat drill-down (he was only
            // invited); the other queue's deflections by reason, under each queue (one in the stop's last 3 ms); answered chats of the transferred
            // chats report from the first one's start; the queue's English chats listed by the drill-down of Chats by
            // Locale Tag, the chat at the report's stop not among them
            var figures = string.Join(" ", new object[]
            {
                availability[0].Value, availability[1].Value, declines[0].Value,
                ((GridResult)new KilledByManager().Queue(p)).data.Count(),
                ((MultiSeriesChart)new NumInboundChats().Queue(p)).Datasets[0].Data.Sum(d => int.Parse(d.Value)),
                ((MultiSeriesChart)new NumInboundChats().Queue(dayBefore)).Datasets[0].Data.Sum(d => int.Parse(d.Value)),
                accepted[0].Value, csv.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries).Length - 1,
                analytics.Contains("/Report/MostCommonQuestions\""), analytics.Contains("/Report/GuestSentimentScoresBySession\""),
                Row(performance, 0).IncomingChats,
                ((MultiSeriesChart)new AverageBotDurationOverTime().Queue(p)).Datasets.Single(d => d.SeriesName == "Answered by Agent").Data[3].Value,
                Field(((GridResult)new SentimentSummaryDetails().Queue(p)).data.Single(r => Field(r, "CommentScore") != null), "SeekerScore"),
                Row(performance, 0).WithinAsaChats,
                new ChatsOverTargetASA().DrillDown(DrillDown(overTarget.Datasets[0].Data[4])).data.Count(),
                ((MultiSeriesChart)new ConnectedVsUnconnectedByQueue().Global(both)).Datasets[0].Data[0].Value,
                invited[1].Value, new ConversationsByAgent().DrillDown(DrillDown(invited[2])).data.Count(),
                ((GridResult)new CompletedByManager().Queue(p)).data.Count(),
                string.Join(",", french.Select(d => d.Value)), french.Last().Link.Contains(";" + other.QueueId + ";"),
                ((ChatStatisticSummaryData)hourly.data.First()).TotalChats,
                ((ChatStatisticSummaryData)((GridResult)new ChatStatisticsSummaryHourly().Queue(ReportParams.Create(queue.QueueId, hour.AddHours(-22), hour.AddHours(2)))).data.Last()).TotalChats,
                ((MultiSeriesChart)new NumInboundChats().Queue(ReportParams.Create(queue.QueueId, hour.AddHours(2), hour.AddHours(3)))).Datasets[0].Data.Sum(d => int.Parse(d.Value)),
                Field(new AvailableVsChatDuration().DrillDown(DrillDown(Series(new AvailableVsChatDuration().Queue(dayBeforeInKolkata), agentName)[0])).data.Single(), "Duration"),
                new AvailableVsChatDuration().DrillDown(DrillDown(Series(new AvailableVsChatDuration().Queue(p), managerName)[1])).data.Count(),
                string.Join(",", deflections.Datasets.Single(d => d.SeriesName == "No Agents").Data.Select(d => d.Value)),
                ((Chart)new TransferedChats().Queue(ReportParams.Create(queue.QueueId, hour.AddMinutes(15), hour.AddHours(2)))).ChartData.Single(d => d.Label == "Answered").Value,
                new ChatsByLocaleTag().DrillDown(DrillDown(locales.Datasets.Single(d => d.SeriesName == "en").Data[0])).data.Count()
            });
            // The first two figures are available seconds: :10 to :40 gives 1800. In-chat seconds:
            // 3 + 2 + 1 minutes connected gives 360.
            Assert.Equal("1800 360 2 1 6 0 3 3 True True 6 30.0 60.00 % 3 0 3 1 0 2 0,1 True 6 0 1 24:00:00 0 0,1 2 6", figures);
        }

        /// <summary>
        /// This throws if the grid has fewer than index + 1 rows.
        /// </summary>
        private static ChatPerformanceByIntervalData Row(GridResult grid, int index)
        {
            return (ChatPerformanceByIntervalData)grid.data.ElementAt(index);
        }

        /// <summary>
        /// Reads a property by name from rows of a type the test doesn't name. It throws if the
        /// property is missing.
        /// </summary>
        private static object Field(object row, string name)
        {
            return row.GetType().GetProperty(name).GetValue(row);
        }

        /// <summary>
        /// Returns the text after "drillDown-" in the point's link. It throws if the link has no
        /// such part.
        /// </summary>
        private static string DrillDown(ChartDataSetValue point)
        {
            return point.Link.Split(new[] { "drillDown-" }, StringSplitOptions.None)[1];
        }

        /// <summary>
        /// Returns the agent's value in each dataset, in dataset order. It throws if the agent is
        /// not among the categories.
        /// </summary>
        private static ChartDataSetValue[] Series(ChartBase chart, string agent)
        {
            var multi = (MultiSeriesChart)chart;
            var index = Array.FindIndex(multi.Categories[0].Labels, l => l.Label == agent);
            return multi.Datasets.Select(d => d.Data[index]).ToArray();
        }

        /// <summary>
        /// Logs a web guest's session as the queue host would: seeker, session, the given routing
        /// steps, end state, then end time. It returns the session's guid.
        /// </summary>
        private static string LogSession(TestQueue queue, Action<int> routing, SessionState end, string locale = "en-US", string deflectionReason = "")
        {
            var guid = Guid.NewGuid().ToString();
            var seeker = SeekerFactory.CreateSeeker("guest@web.chime.test", new System.Collections.Generic.Dictionary<string, string>
            {
                { "webVisitor", "true" }, { "firstName", "Grace" }, { "lastName", "Guest" }, { "email", "grace@example.com" }, { "question", "Printer jam" }, { "locale", locale },
                { "DeflectionReason", deflectionReason }
            });
            var log = SessionLoggingData.Instance;
            seeker.SetSeekerId(log.LogCreateOrUpdateSeeker(seeker));
            var sessionId = log.LogCreateSession(queue.QueueId, guid, seeker);
            // The routing steps run before the end state is logged, in the order the queue host
            // logs them.
            routing(sessionId);
            log.LogSessionState(sessionId, (int)end);
            log.LogSessionEnd(sessionId);
            return guid;
        }
    }
}
