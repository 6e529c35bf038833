/*
 * Drives one web guest's chat end to end against a live queue. The database is set up so the
 * tested queue is the only queue on the bot channel, with transcripts and pre-chat forms turned
 * on, and SMTP is pointed at a local sink. The guest then fills in the pre-chat form scraped from
 * the page, gets a token and chats over a Direct Line conversation while an agent picks the
 * session and ends it. The guest answers the survey, and the test checks the mailed transcript and
 * the stored rating. Finally the queue host is taken down, and the test checks that the offline
 * form is offered and mailed to the queue address.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Chime.Settings;
using Chime.Tests.Bots;
using Chime.Tests.DataLayer;
using Chime.Tests.HealthMonitor;
using Chime.Tests.QueueHost;
using ChimeSH.Modules;
using DataLayer;
using DataExtensions = DataLayer.Data.DataExtensions;
using Newtonsoft.Json.Linq;
using SessionState = Chime.Enums.SessionState;
using Xunit;

namespace Chime.Tests.Web
{
    /// <summary>
    /// A web guest's chat as the web chat page has it: the page's pre-chat form, a Direct Line token from Chime, the
    /// guest's activities through the Microsoft cloud stand-in's Direct Line to Chime's bot endpoint (the Help Desk bot's
    /// messaging endpoint, https://127.0.0.1:8443/Chime/) and the queue host (run as LiveQueue runs it), the survey card
    /// read back and answered, and the transcript mailed to the guest under the name she gave; with the queue host
    /// down, the offline form mailed to the queue.
    /// </summary>
    [Collection("Settings")]
    public class WebChatTests
    {
        /// <summary>
        /// Sent as referrerURL in the channel data of each guest activity.
        /// </summary>
        private const string ChimeUrl = "https://127.0.0.1:8443/Chime/";

        [Fact]
        public async Task AWebGuestChatsThroughDirectLineAndGetsTheTranscriptUnderHerNameAndTheOfflineFormIsMailed()
        {
            // LiveQueue owns the tested queue; its id drives every database change, page request
            // and dashboard call below.
            var live = new LiveQueue(ChimeUrl);
            var queueId = live.Test.QueueId;
            using (var db = DataExtensions.GetContext())
            {
                var bot = db.Channels.Single(c => c.URI == LiveQueue.Bot);
                bot.Domain = "help-desk-webchat-secret";
                // Every other queue on the bot's channel is moved to channel 1, so the tested
                // queue is the only one left on the bot.
                db.Queues.Where(q => q.ChannelsID == bot.ChannelID && q.QueueID != queueId).ToList().ForEach(q => q.ChannelsID = 1);
                db.Queues.Single(q => q.QueueID == queueId).EnableChatTranscripts = true;
                db.WebClients.ToList().ForEach(w => w.UsePrechatForm = true);
                db.SubmitChanges();
            }
            // The queue email set here is the address the offline-form mail is matched against at
            // the end.
            var settings = QueueData.Instance.GetAdvancedQueueSettings(queueId);
            settings.queueEmail = "helpdesk@chime.test";
            QueueData.Instance.SetAdvancedQueueSettings(queueId, settings);
            live.UseDefaultTexts();
            var mails = new SmtpSink();
            (ChimeSettings.Smtp.SmtpServer, ChimeSettings.Smtp.SmtpPort) = ("127.0.0.1", mails.Port);
            // SetupSMTP is private and static, so it is invoked by reflection to make ChatModule
            // read the sink's host and port just written to the settings.
            typeof(ChatModule).GetMethod("SetupSMTP", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
            var guid = Guid.NewGuid().ToString();
            // Uri combining keeps the DirectLineUrl path only if it ends in a slash; for example,
            // a base of .../api would become .../v3/directline/, dropping the api segment.
            using (var directLine = new HttpClient { BaseAddress = new Uri(new Uri(ChimeSettings.WebServer.DirectLineUrl), "v3/directline/") })
            {
                try
                {
                    // The queue host must be running before the page and token requests below.
                    await live.Start();
                    // the page's pre-chat form, filled in under the names of its fields
                    var page = await live.Chime.GetStringAsync($"webclient?id={queueId}");
                    var answers = new Dictionary<string, string> { ["SeekerDN"] = "Wendy Web", ["firstName"] = "Wendy", ["lastName"] = "Web", ["email"] = "wendy@example.com", ["question"] = "My printer jams" };
                    // Each field declared as { type: '...', label: '...', name: 'x' } is answered
                    // by its name, so a field missing from answers throws KeyNotFoundException and
                    // a repeated name makes ToDictionary throw.
                    var form = Regex.Matches(page, @"\{ type: '\w+', label: '[^']+', name: '(\w+)'").Cast<Match>().ToDictionary(m => m.Groups[1].Value, m => answers[m.Groups[1].Value]);
                    // The form data is stored under the same guid used as from.id in every
                    // activity, which ties the form to the chat.
                    await live.Chime.PostAsync("webclient/SeekerData/" + guid, TeamsBotTests.Json(new { SeekerData = form }));
                    var token = JObject.Parse(await (await live.Chime.PostAsync($"webclient/{queueId}/GetToken", null)).Content.ReadAsStringAsync());
                    directLine.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", (string)token["Token"]);
                    var conversation = JObject.Parse(await (await directLine.PostAsync("conversations", null)).Content.ReadAsStringAsync());
                    var activities = $"conversations/{conversation["conversationId"]}/activities";
                    // Send posts a message activity with plain text, or with a card value when
                    // answering the survey; channelData marks it as coming from the web client.
                    Task Send(string text, JToken value = null) => directLine.PostAsync(activities, TeamsBotTests.Json(new { type = "message", from = new { id = guid, name = "Wendy Web" }, text, value, channelData = new { ChimeWebClient = "true", platform = "Web", referrerURL = ChimeUrl } }));
                    async Task<JToken> Read(string text)
                    {
                        JToken read = null;
                        // Polls the conversation's activities for the last bot activity, from
                        // "28:" plus the bot id, whose JSON contains the text; if polling ends
                        // without a match, the assert below fails.
                        await QueueFlowTests.Until(() => (read = JObject.Parse(directLine.GetStringAsync(activities).Result)["activities"].LastOrDefault(a => (string)a["from"]["id"] == "28:" + LiveQueue.Bot && a.ToString().Contains(text))) != null);
                        Assert.NotNull(read);
                        return read;
                    }

                    // The form's question is the guest's first message; the lambda hands Waiting
                    // the conversation id, and Waiting returns the session.
                    var session = await live.Waiting(async () => { await Send(form["question"]); return (string)conversation["conversationId"]; });
                    live.SignInAs(agent: true);
                    await live.Post($"Dashboard/{queueId}/PickSession", new { guid = session.SessionGuid });
                    await QueueFlowTests.Until(() => session.State == SessionState.Connected);
                    Assert.Equal(SessionState.Connected, session.State);
                    await Send("It shows error E42");
                    await QueueFlowTests.Until(() => DashboardData.Instance.GetSessionDetails(session.SessionID).ChatMessages.Any(m => m.Message == "It shows error E42"));
                    await live.Post("Session/EndSession", new { sessionId = session.SessionID, guid = session.SessionGuid });
                    // Takes the data object of the card's Action.Submit, or an empty object if
                    // there is none, and fills in rating 5, a comment and resolved before
                    // submitting it.
                    var survey = (JObject)(await Read("seekerRating")).SelectToken("$..actions[?(@.type == 'Action.Submit')].data") ?? new JObject();
                    (survey["seekerRating"], survey["seekerComment"], survey["IsResolved"]) = ("5", "Thanks", "true");
                    // A null text with only a value is how a card submit reaches the bot.
                    await Send(null, survey);

                    await QueueFlowTests.Until(() => mails.Messages.Any(m => m.Contains("To: wendy@example.com")));
                    // Exactly one mail must go to the guest, and her line must carry the display
                    // name she gave in the form.
                    var transcript = Assert.Single(mails.Messages, m => m.Contains("To: wendy@example.com"));
                    Assert.Contains("- Wendy Web: It shows error E42", transcript);
                    Assert.Equal(5, DashboardData.Instance.GetSessionDetails(session.SessionID).SeekerRating);

                    LiveQueue.Leave(queueId); // the queue host is down
                    // With the queue host down, the web client page must link to the offline form.
                    Assert.Contains("webclient/offlineform", await live.Chime.GetStringAsync($"webclient?id={queueId}"));
                    // A unique question keeps the mail match from hitting any earlier message.
                    var question = "Offline question " + Guid.NewGuid();
                    await live.Chime.PostAsync("webclient/offlineform", new FormUrlEncodedContent(new Dictionary<string, string> { { "queue", queueId.ToString() }, { "name", "Grace" }, { "seekeremail", "grace@example.com" }, { "question", question } }));
                    await QueueFlowTests.Until(() => mails.Messages.Any(m => m.Contains(question)));
                    Assert.Contains(mails.Messages, m => m.Contains(question) && m.Contains("helpdesk@chime.test"));
                }
                finally
                {
                    // Runs even if an assert fails, restoring the test database connection before
                    // the live queue is stopped.
                    DatabaseFixture.PointAtTestDatabase();
                    await live.Stop();
                }
            }
        }
    }
}
