using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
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
using LyncOnlineQueue;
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
        /// <summary>The Help Desk bot of stubs/MicrosoftCloud/directory.json.</summary>
        private const string Bot = "5d6e7f80-1a2b-4c3d-8e9f-0a1b2c3d4e5f";
        private const string BotSecret = "help-desk-bot-secret";
        private const string ChimeUrl = "http://127.0.0.1:18170/Chime/";

        private static HttpClient _cloud;

        private static HttpClient Cloud => _cloud = _cloud ?? new HttpClient { BaseAddress = new Uri(ChimeSettings.WebServer.DirectLineUrl) };

        private static StartOptions Chime()
        {
            var options = new StartOptions();
            options.Urls.Add(ChimeUrl);
            return options;
        }

        internal static StringContent Json(object body) => new StringContent(JToken.FromObject(body).ToString(), Encoding.UTF8, "application/json");

        /// <summary>A Teams user of directory.json writes to the queue's bot (or presses a card's button) through the stand-in.</summary>
        internal static async Task<JObject> WriteAsTeamsUser(string user, int queueId, string text, object value = null)
        {
            var response = await Cloud.PostAsync("stand-in/teams/messages", Json(new { from = user, bot = Bot, text, value, endpoint = $"{ChimeUrl}bot/{queueId}/api/messages" }));
            return JObject.Parse(await response.Content.ReadAsStringAsync());
        }

        /// <summary>What the bot sent into its conversations with the user, once <paramref name="done"/> holds (or after 10 s).</summary>
        internal static async Task<JArray> BotSent(string user, Func<JArray, bool> done)
        {
            JArray sent = null;
            for (var i = 0; i < 100 && (sent == null || !done(sent)); i++)
            {
                await Task.Delay(100);
                var conversations = JArray.Parse(await Cloud.GetStringAsync($"stand-in/bots/conversations?bot={Bot}&user={user}"));
                sent = new JArray(conversations.SelectMany(c => c["activities"]).Where(a => (string)a["type"] == "message" && (string)a["from"]?["id"] == "28:" + Bot));
            }
            return sent;
        }

        [Fact]
        public async Task ATeamsUserWritingToAQueueThatIsDownGetsTheOfflineAnswerAndAnActivityTheCloudDidNotSignIsRefused()
        {
            var test = new TestQueue(withBot: true, botId: Bot, botSecret: BotSecret);
            using (WebApp.Start<ChimeSH.Startup.Startup>(Chime()))
            {
                var sent = await WriteAsTeamsUser("gus.guest@chimelocal.onmicrosoft.com", test.QueueId, "Is anyone there?");
                Assert.Equal(400, (int)sent["status"]);
                var offline = await BotSent("gus.guest@chimelocal.onmicrosoft.com", a => a.Any(m => (string)m["replyToId"] == (string)sent["activityId"]));
                Assert.Contains(offline, m => (string)m["replyToId"] == (string)sent["activityId"]);

                var conversation = JArray.Parse(await Cloud.GetStringAsync($"stand-in/bots/conversations?bot={Bot}&user=gus.guest@chimelocal.onmicrosoft.com"));
                var activity = conversation.SelectMany(c => c["activities"]).First(a => (string)a["id"] == (string)sent["activityId"]);
                var ownKey = new SigningCredentials(new RsaSecurityKey(new RSACryptoServiceProvider(2048)), SecurityAlgorithms.RsaSha256);
                var token = new JwtSecurityTokenHandler().WriteToken(new JwtSecurityToken("https://api.botframework.com", Bot,
                    new[] { new Claim("serviceurl", (string)activity["serviceUrl"]) }, DateTime.UtcNow.AddMinutes(-5), DateTime.UtcNow.AddHours(1), ownKey));
                using (var chime = new HttpClient())
                {
                    chime.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
                    var refused = await chime.PostAsync($"{ChimeUrl}bot/{test.QueueId}/api/messages", new StringContent(activity.ToString(), Encoding.UTF8, "application/json"));
                    Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);
                }
            }
        }

        /// <summary>
        /// A Teams guest's chat: the guest's question enters at Chime's bot endpoint and goes through the queue pipe to
        /// the queue host's activity handler; the agent, a Teams user whose presence Chime reads from Graph and sends
        /// through the pipe, is prompted in the queue's Teams channel and presses the card's button; the bot opens the
        /// agent's Teams chat, tells the guest that the agent joined, relays the guest's and the agent's messages
        /// through the Bot Connector, and the agent's /end ends it; the guest's survey answer is stored, the session is
        /// logged and its transcript mailed with each line under its speaker's name. The queue's licence cannot be verified here, so the test hands the started queue a licence
        /// object after that check, and gives Chime the queue's record and pipe as QueueController does for the queue
        /// host it starts. The queue's texts are the default template (TextResourcePopulator's Default.json), whose
        /// channel card carries the button the agent presses.
        /// </summary>
        [Fact]
        public async Task ATeamsGuestsChatRunsThroughChimesBotEndpointAndTheBotConnector()
        {
            const string guest = "ada.admin@chimelocal.onmicrosoft.com", agentUpn = "alex.agent@chimelocal.onmicrosoft.com";
            var test = new TestQueue(withBot: true, botId: Bot, botSecret: BotSecret);
            using (var db = DataExtensions.GetContext())
            {
                if (!db.Experts.Any(e => e.URI == "sip:" + agentUpn))
                {
                    AdminData.Instance.CreateExpert(new global::DataLayer.DTOs.CreateExpertModel { sip = "sip:" + agentUpn, firstName = "Alex", lastName = "Agent", email = agentUpn, loginName = agentUpn, maxConcur = 2, maxDay = 20, organizationName = "Default" }, null);
                }
            }

            QueueData.Instance.AddExpertsToQueue(test.QueueId, new[] { new global::DataLayer.DTOs.QueueExpert { id = AdminData.Instance.GetExpertID("sip:" + agentUpn), priority = 1 } }, null);
            var routing = QueueData.Instance.GetRoutingSettingsForQueue(test.QueueId);
            (routing.RoutingMethod, routing.DefaultServiceUrl) = ((int)RouteMethods.TeamsChannel, ChimeSettings.WebServer.DirectLineUrl);
            routing.TeamsChannel = new global::DataLayer.DTOs.TeamsChannel { ChannelId = "19:general-helpdesk@thread.tacv2" };
            QueueData.Instance.UpdateRoutingSettingsForQueue(test.QueueId, routing);
            var basic = QueueData.Instance.GetBasicQueueSettings(test.QueueId);
            basic.enableChatTranscript = true;
            QueueData.Instance.SetBasicSettingsForQueue(test.QueueId, basic);
            var mails = new SmtpSink();
            (ChimeSettings.Smtp.SmtpServer, ChimeSettings.Smtp.SmtpPort) = ("127.0.0.1", mails.Port);
            var populator = Assembly.Load("TextResourcePopulator");
            using (var texts = new System.IO.StreamReader(populator.GetManifestResourceStream(populator.GetManifestResourceNames().Single(n => n.EndsWith("Default.json")))))
            {
                QueueData.Instance.SetTextResourceForQueue(test.QueueId, new global::DataLayer.DTOs.Queue.QueueTextResource { Resources = Newtonsoft.Json.JsonConvert.DeserializeObject<global::DataLayer.DTOs.TextResourceDetails>(texts.ReadToEnd()).Resources });
            }
            IpcSender.SendMessage = m => { };
            ExpertPool.Instance.UpdatePool();
            var queue = await LiveQueue.Licensed(test.QueueId);
            var host = await LiveQueue.Join(test.QueueId);
            var program = FormatterServices.GetUninitializedObject(typeof(LyncOnlineQueue.LyncOnlineQueue));
            void Field(string name, object value) => program.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(program, value);
            Field("_queue", queue);
            Field("_activityHandler", Activator.CreateInstance(typeof(PipeIpcClient).Assembly.GetType("LyncOnlineQueue.ActivityHandler"), queue));
            void Run(string method, object argument) => program.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(program, new[] { argument });
            host.ActivityRecieved += (s, a) => Run("DispatchActivity", a);
            host.PresencesRecieved += (s, c) => Run("HandlePresences", c);
            var polling = ChimeSettings.Engine.UseApplicationPresencePolling;
            ChimeSettings.Engine.UseApplicationPresencePolling = true;
            try
            {
                using (WebApp.Start<ChimeSH.Startup.Startup>(Chime()))
                {
                    async Task<List<AgentPresenceCommand>> PresenceInTeams(string availability)
                    {
                        await Cloud.PostAsync(new Uri(new Uri(ChimeSettings.Directory.AzureAD.GraphApiEndpoint), "/stand-in/presence/" + agentUpn), Json(new { availability }));
                        return await PresencePoller.GetPresenceForAgents(ExpertPool.Instance.ToList().Where(e => e.LoginName == agentUpn).ToList());
                    }

                    await PresenceInTeams("Away");
                    IpcPipes.Instance.SetPresenceForAgents(await PresenceInTeams("Available"));
                    var agent = queue.ExpertList["sip:" + agentUpn];
                    await QueueFlowTests.Until(() => agent.Available);

                    var first = await WriteAsTeamsUser(guest, test.QueueId, "My printer is broken");
                    Assert.Equal(200, (int)first["status"]);
                    JToken card = null;
                    await QueueFlowTests.Until(() => (card = JArray.Parse(Cloud.GetStringAsync($"stand-in/bots/conversations?bot={Bot}").Result)
                        .FirstOrDefault(c => ((string)c["id"]).StartsWith(routing.TeamsChannel.ChannelId + ";"))) != null);
                    Assert.Contains("Waiting Chat Sessions", card.ToString());
                    var session = queue.SessionList.GetSession(new ChatID((string)first["conversationId"]));
                    Assert.Equal(SessionState.Waiting, session.State);

                    await Cloud.PostAsync("stand-in/teams/messages", Json(new { from = agentUpn, bot = Bot, conversation = (string)card["id"], value = card.SelectTokens("$..actions[?(@.type == 'Action.Submit')].data").First(), endpoint = $"{ChimeUrl}bot/{test.QueueId}/api/messages" }));
                    await QueueFlowTests.Until(() => session.State == SessionState.Connected);
                    Assert.Equal(SessionState.Connected, session.State);
                    Assert.NotEmpty(await BotSent(agentUpn, a => a.Any()));
                    Assert.Contains("Alex Agent has joined the chat.", (await BotSent(guest, a => a.ToString().Contains("has joined"))).ToString());

                    await WriteAsTeamsUser(guest, test.QueueId, "It shows error E42");
                    Assert.Contains(await BotSent(agentUpn, a => a.Any(m => m.ToString().Contains("E42"))), m => m.ToString().Contains("E42"));
                    await WriteAsTeamsUser(agentUpn, test.QueueId, "Please restart it");
                    Assert.Contains(await BotSent(guest, a => a.Any(m => m.ToString().Contains("Please restart it"))), m => m.ToString().Contains("Please restart it"));
                    await WriteAsTeamsUser(agentUpn, test.QueueId, "/end");
                    var survey = (JObject)(await BotSent(guest, a => a.ToString().Contains("seekerRating"))).Last().SelectToken("$..actions[?(@.type == 'Action.Submit')].data");
                    (survey["seekerRating"], survey["seekerComment"], survey["IsResolved"]) = ("4", "Quick help", "true");
                    await WriteAsTeamsUser(guest, test.QueueId, null, survey);
                    await QueueFlowTests.Until(() => session.State == SessionState.Left);
                    Assert.Equal(SessionState.Left, session.State);

                    var details = DashboardData.Instance.GetSessionDetails(session.SessionID);
                    Assert.Equal((test.QueueId, SessionState.Completed, (int?)4, "Quick help", true, "Ada Admin"), (details.QueueID, details.SessionState, details.SeekerRating, details.SeekerComment, details.Resolved, details.SeekerDN));
                    Assert.True(details.WaitTime > TimeSpan.Zero && details.SessionEndTime > details.SessionStartTime);
                    Assert.StartsWith("Alex", details.ExpertFullName);
                    Assert.Contains(details.ChatMessages, m => m.Message == "It shows error E42" && m.SentBySeeker);
                    Assert.Contains(details.ChatMessages, m => m.Message == "Please restart it" && !m.SentBySeeker);
                    await QueueFlowTests.Until(() => !mails.Messages.IsEmpty);
                    var transcript = Assert.Single(mails.Messages);
                    Assert.Contains("- Ada Admin: It shows error E42", transcript);
                    Assert.Contains("- Alex Agent: Please restart it", transcript);
                    Assert.Contains($"- {queue.QueueName}: Alex Agent has joined the chat.", transcript);
                }
            }
            finally
            {
                ChimeSettings.Engine.UseApplicationPresencePolling = polling;
                DatabaseFixture.PointAtTestDatabase();
                LiveQueue.Leave(test.QueueId);
                host.Dispose();
                await queue.Stop();
            }
        }

        [Fact]
        public async Task DispatcherValidationPassesWithTheBotsSecretAndFailsWithAWrongOne()
        {
            var test = new TestQueue();
            SignedInStartup.UserName = test.CreatorUri.Substring(4).Split('@')[0];
            using (WebApp.Start<SignedInStartup>(Chime()))
            using (var chime = new HttpClient { BaseAddress = new Uri(ChimeUrl) })
            {
                var right = await chime.PostAsync("Admin/Dispatcher/Validate", Json(new { sip = Bot, password = BotSecret, platformType = 6, domain = "" }));
                Assert.Equal(HttpStatusCode.OK, right.StatusCode);

                var wrong = await chime.PostAsync("Admin/Dispatcher/Validate", Json(new { sip = Bot, password = "not-the-secret", platformType = 6, domain = "" }));
                Assert.Equal(HttpStatusCode.BadRequest, wrong.StatusCode);
                Assert.Contains("Invalid client secret", await wrong.Content.ReadAsStringAsync());
            }
        }
    }
}
