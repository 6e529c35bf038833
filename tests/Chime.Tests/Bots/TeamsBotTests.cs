using System;
using System.Collections.Concurrent;
using Process = System.Diagnostics.Process;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Reflection;
using System.Net;
using System.Net.Http;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Chime.Enums;
using Chime.IPC;
using Chime.Settings;
using Chime.Tests.DataLayer;
using Chime.Tests.Web;
using Chime.Utils;
using ChimeSH;
using DataLayer;
using LyncOnlineQueue;
using Microsoft.Bot.Schema;
using Microsoft.IdentityModel.Tokens;
using Microsoft.Owin.Hosting;
using Newtonsoft.Json.Linq;
using QueueBot.Core;
using QueueBot.Interfaces;
using QueueBot.Teams;
using Xunit;
using Activity = Microsoft.Bot.Schema.Activity;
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
            ChimeSettings.WebServer.ApplyBotFrameworkAddresses();
            var options = new StartOptions();
            options.Urls.Add(ChimeUrl);
            return options;
        }

        private static StringContent Json(object body) => new StringContent(JObject.FromObject(body).ToString(), Encoding.UTF8, "application/json");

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

        private static async Task Until(Func<bool> condition)
        {
            for (var i = 0; i < 100 && !condition(); i++)
            {
                await Task.Delay(100);
            }
        }

        /// <summary>
        /// A Teams guest's chat: the guest's question enters at Chime's bot endpoint and goes through the queue pipe to
        /// the queue host's activity handler; the agent is prompted and picks it in the web UI; the queue's greeting and
        /// the agent's answer reach the guest through the Bot Connector; the agent's /end ends it. The queue's licence cannot be verified here, so the test hands the started queue a licence
        /// object after that check, and gives Chime the queue's record and pipe as QueueController does for the queue
        /// host it starts.
        /// </summary>
        [Fact]
        public async Task ATeamsGuestsChatRunsThroughChimesBotEndpointAndTheBotConnector()
        {
            const string guest = "ada.admin@chimelocal.onmicrosoft.com";
            var test = new TestQueue(withBot: true, botId: Bot, botSecret: BotSecret);
            IpcSender.SendMessage = m => { };
            ExpertPool.Instance.UpdatePool();
            var queue = QueueFactory.Create(test.QueueId);
            queue.GetType().GetField("_licenseKey", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(queue, new LicenseKey { NumberExpertsProvisioned = 5, ExpirationDate = DateTime.UtcNow.AddDays(30) });
            await queue.Start();
            var prompted = false;
            queue.Router.AgentPrompted += (s, e) => prompted = true;
            var queues = (ConcurrentDictionary<int, QueueRecord>)typeof(QueueController).GetField("Queues", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            queues[test.QueueId] = new QueueRecord(test.QueueId, new int[0]) { QueueProcess = Process.GetCurrentProcess() };
            var pipe = IpcPipes.Instance.StartPipe(test.QueueId);
            var host = new PipeIpcClient(test.QueueId);
            await host.Start();
            await pipe;
            var handler = Activator.CreateInstance(typeof(PipeIpcClient).Assembly.GetType("LyncOnlineQueue.ActivityHandler"), queue);
            host.ActivityRecieved += (s, a) => handler.GetType().GetMethod("EnqueueActivity").Invoke(handler, new object[] { a });
            try
            {
                using (WebApp.Start<ChimeSH.Startup.Startup>(Chime()))
                {
                    var agent = queue.ExpertList.AllExperts.First(e => e.Uri == test.AgentUri);
                    SessionLoggingData.Instance.LogAvailabilityEventsInQueue(new[] { agent.ChangePresence(test.QueueId, PresenceAvailability.Available) });
                    queue.UpdateQueueAvailability();

                    var first = await WriteAsTeamsUser(guest, test.QueueId, "My printer is broken");
                    Assert.Equal(200, (int)first["status"]);
                    await Until(() => prompted);
                    var session = queue.SessionList.GetSession(new ChatID((string)first["conversationId"]));
                    Assert.Equal(SessionState.Waiting, session?.State);
                    Assert.NotEmpty(await BotSent(guest, a => a.Any()));

                    await queue.Router.PickChat(new PickChatArguments { SessionGuid = session.SessionGuid, ExpertId = agent.ID, OperationID = Guid.NewGuid(), IsWeb = true });
                    await Until(() => session.State == SessionState.Connected);
                    Assert.Equal(SessionState.Connected, session.State);

                    ((TeamsInboundConnection)session.InboundConnection).TryGetAgentSession((SipUri)agent.Uri, out var agentChat);
                    var agentBase = agentChat.FirstActivity();
                    BotSessionCache.Instance.TryGet(new ChatID(agentBase.Conversation.Id), out var trackedAgent);
                    Activity FromAgent(string text) => new Activity(ActivityTypes.Message) { Id = Guid.NewGuid().ToString(), Timestamp = DateTimeOffset.UtcNow, ChannelId = "ChimeHttp", ServiceUrl = agentBase.ServiceUrl, From = agentBase.Recipient, Recipient = agentBase.From, Conversation = agentBase.Conversation, Text = text };
                    trackedAgent.AddMessage(FromAgent("Please restart it"));
                    Assert.Contains(await BotSent(guest, a => a.Any(m => m.ToString().Contains("Please restart it"))), m => m.ToString().Contains("Please restart it"));
                    trackedAgent.AddMessage(FromAgent("/end"));
                    await Until(() => session.State == SessionState.Left);
                    Assert.Equal(SessionState.Left, session.State);
                }
            }
            finally
            {
                queues.TryRemove(test.QueueId, out _);
                IpcPipes.Instance.StopPipe(test.QueueId);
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
