/*
 * Drives a queue's Teams bot end to end through the cloud server at DirectLineUrl. Tests post
 * Teams activities there with Chime's bot endpoint, bot/{queueId}/api/messages, as the delivery
 * address, then poll the cloud's record of the bot's conversations to see what the bot sent back.
 * Each test hosts Chime at LiveQueue.Url for its own duration, either through OWIN directly or
 * through LiveQueue, and tests that use the cloud share one lazily created HttpClient. The cases
 * are a queue with no queue host started, a token signed with the wrong key, a full guest-to-agent
 * chat with survey, transcript and export, and the dispatcher's secret check.
 */
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Chime.Enums;
using Chime.IPC;
using Chime.IPC.Commands;
using Chime.Settings;
using Chime.Tests.DataLayer;
using Chime.Tests.HealthMonitor;
using Chime.Tests.QueueHost;
using Chime.Tests.Web;
using Chime.Utils;
using ChimeSH;
using ChimeSH.PresencePolling;
using DataLayer;
using DataLayer.Data;
using Microsoft.IdentityModel.Tokens;
using Microsoft.Owin.Hosting;
using Newtonsoft.Json.Linq;
using QueueBot.Core;
using QueueBot.Interfaces;
using Xunit;
using SessionState = Chime.Enums.SessionState;

namespace Chime.Tests.Bots
{
    /// <summary>
    /// A queue's Teams bot through Chime's bot endpoint, with the Microsoft cloud stand-in (started by test.sh) as the
    /// Teams channel, the Bot Connector, the bot token endpoint and the bot validation service.
    /// </summary>
    [Collection("Settings")]
    public class TeamsBotTests
    {
        /// <summary>
        /// Both values come from LiveQueue, so these tests and LiveQueue's queue host address the
        /// same bot id and the same listener.
        /// </summary>
        private const string Bot = LiveQueue.Bot, ChimeUrl = LiveQueue.Url;

        private static HttpClient _cloud;

        /// <summary>
        /// The client is created on first access and reused by every later access through the
        /// null-coalescing assignment, so all polling goes through one client with the cloud's base
        /// address.
        /// </summary>
        private static HttpClient Cloud => _cloud = _cloud ?? new HttpClient { BaseAddress = new Uri(ChimeSettings.WebServer.DirectLineUrl) };

        /// <summary>
        /// Binds the OWIN app to ChimeUrl, the address that WriteAsTeamsUser hands the cloud as the
        /// delivery endpoint and that the tests also call directly.
        /// </summary>
        private static StartOptions Chime()
        {
            var options = new StartOptions();
            options.Urls.Add(ChimeUrl);
            return options;
        }

        /// <summary>
        /// Serialising through JToken keeps property names as written: new { from = "x", bot = "y"
        /// } becomes {"from":"x","bot":"y"}, sent as UTF-8 application/json.
        /// </summary>
        internal static StringContent Json(object body) => new StringContent(JToken.FromObject(body).ToString(), Encoding.UTF8, "application/json");

        /// <summary>A Teams user of directory.json writes to the queue's bot (or presses a card's button) through the stand-in.</summary>
        internal static async Task<JObject> WriteAsTeamsUser(string user, int queueId, string text, object value = null)
        {
            // The endpoint field tells the cloud where to deliver the activity. When value carries
            // a card button's data, text may be null. Callers read status, activityId and
            // conversationId from the parsed reply.
            var response = await Cloud.PostAsync("stand-in/teams/messages", Json(new { from = user, bot = Bot, text, value, endpoint = $"{ChimeUrl}bot/{queueId}/api/messages" }));
            return JObject.Parse(await response.Content.ReadAsStringAsync());
        }

        /// <summary>What the bot sent into its conversations with the user, once <paramref name="done"/> holds (or after 10 s).</summary>
        internal static async Task<JArray> BotSent(string user, Func<JArray, bool> done)
        {
            JArray sent = null;
            // Waits 100 ms before each fetch and makes at most 100 fetches, about 10 s in all.
            // done is checked only after a fetch, so at least one fetch always happens. If done
            // never holds, the last fetch is returned anyway and the caller's assertion reports
            // the failure.
            for (var i = 0; i < 100 && (sent == null || !done(sent)); i++)
            {
                await Task.Delay(100);
                var conversations = JArray.Parse(await Cloud.GetStringAsync($"stand-in/bots/conversations?bot={Bot}&user={user}"));
                // Collects messages from all of the user's conversations and keeps only those sent
                // from "28:" followed by the bot id, which drops the user's own activities.
                sent = new JArray(conversations.SelectMany(c => c["activities"]).Where(a => (string)a["type"] == "message" && (string)a["from"]?["id"] == "28:" + Bot));
            }
            return sent;
        }

        /// <summary>
        /// With only Chime's web app running and no queue host, the first message gets status 400
        /// plus an offline reply tied to that activity. The same activity, replayed with a
        /// self-signed token, must then be refused.
        /// </summary>
        [Fact]
        public async Task ATeamsUserWritingToAQueueThatIsDownGetsTheOfflineAnswerAndAnActivityTheCloudDidNotSignIsRefused()
        {
            var test = new TestQueue(withBot: true, botId: Bot, botSecret: LiveQueue.BotSecret);
            using (WebApp.Start<ChimeSH.Startup.Startup>(Chime()))
            {
                var sent = await WriteAsTeamsUser("gus.guest@chimelocal.onmicrosoft.com", test.QueueId, "Is anyone there?");
                Assert.Equal(400, (int)sent["status"]);
                // Matches on replyToId, so only a bot message answering this exact activity
                // counts.
                var offline = await BotSent("gus.guest@chimelocal.onmicrosoft.com", a => a.Any(m => (string)m["replyToId"] == (string)sent["activityId"]));
                Assert.Contains(offline, m => (string)m["replyToId"] == (string)sent["activityId"]);

                var conversation = JArray.Parse(await Cloud.GetStringAsync($"stand-in/bots/conversations?bot={Bot}&user=gus.guest@chimelocal.onmicrosoft.com"));
                // Takes back the activity exactly as the cloud delivered it, so the replay below
                // differs from a real delivery only in its token.
                var activity = conversation.SelectMany(c => c["activities"]).First(a => (string)a["id"] == (string)sent["activityId"]);
                // Uses a fresh 2048-bit RSA key the cloud never published. The token copies the
                // issuer, the audience (the bot id) and the serviceurl claim, and is valid from
                // five minutes ago for one hour, so only its signature is wrong.
                var ownKey = new SigningCredentials(new RsaSecurityKey(new RSACryptoServiceProvider(2048)), SecurityAlgorithms.RsaSha256);
                var token = new JwtSecurityTokenHandler().WriteToken(new JwtSecurityToken("https://api.botframework.com", Bot,
                    new[] { new Claim("serviceurl", (string)activity["serviceUrl"]) }, DateTime.UtcNow.AddMinutes(-5), DateTime.UtcNow.AddHours(1), ownKey));
                using (var chime = new HttpClient())
                {
                    chime.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
                    var refused = await chime.PostAsync($"{ChimeUrl}bot/{test.QueueId}/api/messages", new StringContent(activity.ToString(), Encoding.UTF8, "application/json"));
                    // A 403 shows Chime checks the token's signature before handling the activity.
                    Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);
                }
            }
        }

        /// <summary>
        /// A Teams guest's chat: the guest's question enters at Chime's bot endpoint and goes through the queue pipe to
        /// the queue host (run as LiveQueue runs it); the agent, a Teams user whose presence Chime reads from Graph and
        /// sends through the pipe, is prompted in the queue's Teams channel and presses the card's button; the bot opens
        /// the agent's Teams chat, tells the guest that the agent joined, relays the guest's and the agent's messages
        /// through the Bot Connector, and the agent's /end ends it; the guest's survey answer is stored, the session is
        /// logged and its transcript mailed and exported with each line under its speaker's name. The queue's texts are
        /// the default template, whose channel card carries the button the agent presses.
        /// </summary>
        [Fact]
        public async Task ATeamsGuestsChatRunsThroughChimesBotEndpointAndTheBotConnector()
        {
            const string guest = "ada.admin@chimelocal.onmicrosoft.com", agentUpn = "alex.agent@chimelocal.onmicrosoft.com";
            var live = new LiveQueue();
            var queueId = live.Test.QueueId;
            using (var db = DataExtensions.GetContext())
            {
                // Creates the expert only when no expert has that URI, so repeated runs on the
                // same database never add a second record.
                if (!db.Experts.Any(e => e.URI == "sip:" + agentUpn))
                {
                    AdminData.Instance.CreateExpert(new global::DataLayer.DTOs.CreateExpertModel { sip = "sip:" + agentUpn, firstName = "Alex", lastName = "Agent", email = agentUpn, loginName = agentUpn, maxConcur = 2, maxDay = 20, organizationName = "Default" }, null);
                }
            }

            // Puts the agent in this queue at priority 1, so the guest's chat can be routed to
            // them.
            QueueData.Instance.AddExpertsToQueue(queueId, new[] { new global::DataLayer.DTOs.QueueExpert { id = AdminData.Instance.GetExpertID("sip:" + agentUpn), priority = 1 } }, null);
            var routing = QueueData.Instance.GetRoutingSettingsForQueue(queueId);
            (routing.RoutingMethod, routing.DefaultServiceUrl) = ((int)RouteMethods.TeamsChannel, ChimeSettings.WebServer.DirectLineUrl);
            routing.TeamsChannel = new global::DataLayer.DTOs.TeamsChannel { ChannelId = "19:general-helpdesk@thread.tacv2" };
            QueueData.Instance.UpdateRoutingSettingsForQueue(queueId, routing);
            var basic = QueueData.Instance.GetBasicQueueSettings(queueId);
            // Enabling transcripts is what makes the end of the session send the mail that the
            // SMTP sink below catches.
            basic.enableChatTranscript = true;
            QueueData.Instance.SetBasicSettingsForQueue(queueId, basic);
            var mails = new SmtpSink();
            (ChimeSettings.Smtp.SmtpServer, ChimeSettings.Smtp.SmtpPort) = ("127.0.0.1", mails.Port);
            // The default template's channel card carries the Action.Submit button the agent
            // presses further down.
            live.UseDefaultTexts();
            var polling = ChimeSettings.Engine.UseApplicationPresencePolling;
            // Presence is read from Graph only while this setting is on. The old value is restored
            // in finally because ChimeSettings is shared by the whole Settings collection.
            ChimeSettings.Engine.UseApplicationPresencePolling = true;
            try
            {
                // agentAvailable: false leaves the agent's availability to the presence sent
                // through the pipe below.
                await live.Start(agentAvailable: false, webUIOnly: false);
                async Task<List<AgentPresenceCommand>> PresenceInTeams(string availability)
                {
                    // Sets the agent's availability at the Graph endpoint, then reads it back
                    // through PresencePoller for that single expert.
                    await Cloud.PostAsync(new Uri(new Uri(ChimeSettings.Directory.AzureAD.GraphApiEndpoint), "/stand-in/presence/" + agentUpn), Json(new { availability }));
                    return await PresencePoller.GetPresenceForAgents(ExpertPool.Instance.ToList().Where(e => e.LoginName == agentUpn).ToList());
                }

                await PresenceInTeams("Away");
                // The Away reading is discarded. Only the Available one goes through the pipe,
                // after which the host's copy of the agent must turn available before the guest
                // writes.
                IpcPipes.Instance.SetPresenceForAgents(await PresenceInTeams("Available"));
                var agent = live.Queue.ExpertList["sip:" + agentUpn];
                await QueueFlowTests.Until(() => agent.Available);

                var first = await WriteAsTeamsUser(guest, queueId, "My printer is broken");
                // With a queue host running, the reply is 200, where the queue without a host
                // above got 400.
                Assert.Equal(200, (int)first["status"]);
                JToken card = null;
                // Until takes a synchronous condition, hence .Result. Channel conversation ids
                // start with the channel id plus ';', which picks out the queue's card.
                await QueueFlowTests.Until(() => (card = JArray.Parse(Cloud.GetStringAsync($"stand-in/bots/conversations?bot={Bot}").Result)
                    .FirstOrDefault(c => ((string)c["id"]).StartsWith(routing.TeamsChannel.ChannelId + ";"))) != null);
                Assert.Contains("Waiting Chat Sessions", card.ToString());
                // The guest's Teams conversation id is the session's chat id in the host's session
                // list.
                var session = live.Queue.SessionList.GetSession(new ChatID((string)first["conversationId"]));
                Assert.Equal(SessionState.Waiting, session.State);

                // Presses the card's button by posting the first Action.Submit data found anywhere
                // in the card as the agent's value, in the channel conversation.
                await Cloud.PostAsync("stand-in/teams/messages", Json(new { from = agentUpn, bot = Bot, conversation = (string)card["id"], value = card.SelectTokens("$..actions[?(@.type == 'Action.Submit')].data").First(), endpoint = $"{ChimeUrl}bot/{queueId}/api/messages" }));
                await QueueFlowTests.Until(() => session.State == SessionState.Connected);
                Assert.Equal(SessionState.Connected, session.State);
                // Any message at all to the agent shows the bot opened a chat with them.
                Assert.NotEmpty(await BotSent(agentUpn, a => a.Any()));
                Assert.Contains("Alex Agent has joined the chat.", (await BotSent(guest, a => a.ToString().Contains("has joined"))).ToString());

                await WriteAsTeamsUser(guest, queueId, "It shows error E42");
                Assert.Contains(await BotSent(agentUpn, a => a.Any(m => m.ToString().Contains("E42"))), m => m.ToString().Contains("E42"));
                await WriteAsTeamsUser(agentUpn, queueId, "Please restart it");
                Assert.Contains(await BotSent(guest, a => a.Any(m => m.ToString().Contains("Please restart it"))), m => m.ToString().Contains("Please restart it"));
                // /end from the agent closes the chat. The guest then gets the departure notice
                // and a survey card whose Submit data includes seekerRating.
                await WriteAsTeamsUser(agentUpn, queueId, "/end");
                var afterEnd = await BotSent(guest, a => a.ToString().Contains("seekerRating"));
                Assert.Contains("Alex Agent has left the chat.", afterEnd.ToString());
                // Fills in the last message's Submit data and sends it back as the guest's value
                // with no text, as a button press would.
                var survey = (JObject)afterEnd.Last().SelectToken("$..actions[?(@.type == 'Action.Submit')].data");
                (survey["seekerRating"], survey["seekerComment"], survey["IsResolved"]) = ("4", "Quick help", "true");
                await WriteAsTeamsUser(guest, queueId, null, survey);
                // Waits for both the Left state and the transcript mail.
                await QueueFlowTests.Until(() => session.State == SessionState.Left && !mails.Messages.IsEmpty);
                Assert.Equal(SessionState.Left, session.State);

                var details = DashboardData.Instance.GetSessionDetails(session.SessionID);
                // The stored session is Completed while the host's session reads Left. The rating
                // 4, the comment and Resolved come from the survey.
                Assert.Equal((queueId, SessionState.Completed, (int?)4, "Quick help", true, "Ada Admin"), (details.QueueID, details.SessionState, details.SeekerRating, details.SeekerComment, details.Resolved, details.SeekerDN));
                Assert.True(details.WaitTime > TimeSpan.Zero && details.SessionEndTime > details.SessionStartTime);
                Assert.StartsWith("Alex", details.ExpertFullName);
                // Transcript lines read "- speaker: text", and the bot's own notices appear under
                // the queue name.
                var transcript = Assert.Single(mails.Messages);
                Assert.Contains("- Ada Admin: It shows error E42", transcript);
                Assert.Contains("- Alex Agent: Please restart it", transcript);
                Assert.Contains($"- {live.Queue.QueueName}: Alex Agent has joined the chat.", transcript);
                var export = await live.Chime.GetStringAsync($"Session/SessionDetails/{session.SessionID}/txt");
                // In the text export the speaker heads a line, optionally followed by a space
                // before the colon, then anything else; the message follows after CRLF and a tab.
                Assert.Matches($"Ada Admin ?: .*\r\n\tIt shows error E42", export);
                Assert.Matches($"{live.Queue.QueueName} ?: .*\r\n\tAlex Agent has joined the chat.", export);
            }
            finally
            {
                // Restores the shared presence setting and points the data layer back at the test
                // database before stopping the host.
                ChimeSettings.Engine.UseApplicationPresencePolling = polling;
                DatabaseFixture.PointAtTestDatabase();
                await live.Stop();
            }
        }

        /// <summary>
        /// Validate must accept the bot id with its real secret (200) and reject any other secret
        /// (400, "Invalid client secret").
        /// </summary>
        [Fact]
        public async Task DispatcherValidationPassesWithTheBotsSecretAndFailsWithAWrongOne()
        {
            var test = new TestQueue();
            // SignedInStartup signs requests in under this name: the creator URI without its first
            // four characters ("sip:") and without everything from '@', so "sip:carl@x" becomes
            // "carl".
            SignedInStartup.UserName = test.CreatorUri.Substring(4).Split('@')[0];
            using (WebApp.Start<SignedInStartup>(Chime()))
            using (var chime = new HttpClient { BaseAddress = new Uri(ChimeUrl) })
            {
                var right = await chime.PostAsync("Admin/Dispatcher/Validate", Json(new { sip = Bot, password = LiveQueue.BotSecret, platformType = 6, domain = "" }));
                Assert.Equal(HttpStatusCode.OK, right.StatusCode);

                var wrong = await chime.PostAsync("Admin/Dispatcher/Validate", Json(new { sip = Bot, password = "not-the-secret", platformType = 6, domain = "" }));
                Assert.Equal(HttpStatusCode.BadRequest, wrong.StatusCode);
                Assert.Contains("Invalid client secret", await wrong.Content.ReadAsStringAsync());
            }
        }
    }
}
