using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using Chime.Enums;
using Chime.IPC;
using Chime.Settings;
using Chime.Tests.Bots;
using Chime.Tests.DataLayer;
using Chime.Tests.QueueHost;
using Chime.Utils;
using ChimeSH;
using ChimeSH.Modules;
using DataLayer;
using DataExtensions = DataLayer.Data.DataExtensions;
using DataLayer.DTOs.Queue;
using LyncOnlineQueue;
using Microsoft.Owin.Hosting;
using Newtonsoft.Json.Linq;
using QueueBot.Core;
using QueueBot.Interfaces;
using SessionState = Chime.Enums.SessionState;
using Xunit;

namespace Chime.Tests.Web
{
    /// <summary>
    /// A web guest's chat as the web chat page has it: a Direct Line token from Chime, the guest's activities through
    /// the Microsoft cloud stand-in's Direct Line to Chime's bot endpoint (the Help Desk bot's messaging endpoint,
    /// https://127.0.0.1:8443/Chime/) and the queue, and the offline form mailed to the queue.
    /// </summary>
    [Collection("Settings")]
    public class WebChatTests
    {
        private const string Bot = "5d6e7f80-1a2b-4c3d-8e9f-0a1b2c3d4e5f";
        private const string ChimeUrl = "https://127.0.0.1:8443/Chime/";

        /// <summary>
        /// The queue is started in this process behind its licence check (the test hands it a licence object after
        /// the check) and joined to Chime through its pipe, as QueueController does for the queue host it starts.
        /// </summary>
        [Fact]
        public async Task AWebGuestsMessageReachesTheQueueThroughDirectLineAndTheOfflineFormIsMailed()
        {
            var test = new TestQueue(withBot: true, botId: Bot, botSecret: "help-desk-bot-secret");
            var sink = Directory.CreateDirectory("/tmp/chime-mail/new");
            using (var db = DataExtensions.GetContext())
            {
                var bot = db.Channels.Single(c => c.URI == Bot);
                bot.Domain = "help-desk-webchat-secret";
                db.Queues.Where(q => q.ChannelsID == bot.ChannelID && q.QueueID != test.QueueId).ToList().ForEach(q => q.ChannelsID = 1);
                db.SubmitChanges();
            }
            var settings = QueueData.Instance.GetAdvancedQueueSettings(test.QueueId);
            settings.queueEmail = "helpdesk@chime.test";
            QueueData.Instance.SetAdvancedQueueSettings(test.QueueId, settings);
            var texts = new global::DataLayer.DTOs.TextResourceDetails().Resources;
            texts[nameof(TextResourceTypes.SearchingForExpert)] = TextResourceValue.PlainText(TextResourceTypes.SearchingForExpert, "We are finding an expert for you");
            QueueData.Instance.SetTextResourceForQueue(test.QueueId, new QueueTextResource { Resources = texts });
            typeof(ChatModule).GetMethod("SetupSMTP", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
            var options = new StartOptions();
            options.Urls.Add(ChimeUrl);
            using (WebApp.Start<ChimeSH.Startup.Startup>(options))
            using (var chime = new HttpClient { BaseAddress = new Uri(ChimeUrl) })
            using (var directLine = new HttpClient { BaseAddress = new Uri(new Uri(ChimeSettings.WebServer.DirectLineUrl), "v3/directline/") })
            {
                Assert.Contains("webclient/offlineform", await chime.GetStringAsync($"webclient?id={test.QueueId}"));
                var question = "Offline question " + Guid.NewGuid();
                await chime.PostAsync("webclient/offlineform", new FormUrlEncodedContent(new Dictionary<string, string> { { "queue", test.QueueId.ToString() }, { "name", "Grace" }, { "seekeremail", "grace@example.com" }, { "question", question } }));
                await QueueFlowTests.Until(() => sink.GetFiles().Any(f => File.ReadAllText(f.FullName).Contains(question)));
                Assert.Contains(sink.GetFiles().Select(f => File.ReadAllText(f.FullName)), m => m.Contains(question) && m.Contains("helpdesk@chime.test"));

                IpcSender.SendMessage = m => { };
                var queue = await LiveQueue.Licensed(test.QueueId);
                var host = await LiveQueue.Join(test.QueueId);
                var program = FormatterServices.GetUninitializedObject(typeof(LyncOnlineQueue.LyncOnlineQueue));
                program.GetType().GetField("_queue", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(program, queue);
                program.GetType().GetField("_activityHandler", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(program, Activator.CreateInstance(typeof(PipeIpcClient).Assembly.GetType("LyncOnlineQueue.ActivityHandler"), queue));
                host.ActivityRecieved += (s, a) => program.GetType().GetMethod("DispatchActivity", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(program, new object[] { a });
                // Chime keeps the queues' bot credentials for 15 s: as in a Chime started after the queue was made, none of an earlier test's
                ((System.Runtime.Caching.MemoryCache)typeof(DashboardCacheHelper).GetField("_memoryCache", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(DashboardCacheHelper.Instance)).Remove("queueLogins");
                try
                {
                    var token = JObject.Parse(await (await chime.PostAsync($"webclient/{test.QueueId}/GetToken", null)).Content.ReadAsStringAsync());
                    directLine.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", (string)token["Token"]);
                    var conversation = JObject.Parse(await (await directLine.PostAsync("conversations", null)).Content.ReadAsStringAsync());
                    var activities = $"conversations/{conversation["conversationId"]}/activities";
                    await directLine.PostAsync(activities, TeamsBotTests.Json(new { type = "message", from = new { id = Guid.NewGuid().ToString(), name = "Grace" }, text = "My printer jams" }));

                    JArray read = null;
                    await QueueFlowTests.Until(() => (read = (JArray)JObject.Parse(directLine.GetStringAsync(activities).Result)["activities"]).Any(a => (string)a["type"] == "message" && (string)a["from"]["id"] == "28:" + Bot));
                    Assert.Contains(read, a => (string)a["text"] == "We are finding an expert for you");
                    Assert.Equal(SessionState.Waiting, queue.SessionList.GetSession(new ChatID((string)conversation["conversationId"])).State);
                }
                finally
                {
                    LiveQueue.Leave(test.QueueId);
                    host.Dispose();
                    await queue.Stop();
                }
            }
        }
    }
}
