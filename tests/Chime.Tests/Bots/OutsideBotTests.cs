using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Chime.Settings;
using Chime.Tests.QueueHost;
using Newtonsoft.Json.Linq;
using Xunit;
using SessionState = Chime.Enums.SessionState;

namespace Chime.Tests.Bots
{
    /// <summary>
    /// Shares the Settings collection with the other tests that touch static ChimeSettings.
    /// </summary>
    [Collection("Settings")]
    public class OutsideBotTests
    {
        /// <summary>
        /// The Printer FAQ bot of directory.json, registered through /Admin/bots and attached to the queue, is the queue's
        /// outside bot: the queue host (run as LiveQueue runs it) hands the Teams guest's question to it over Direct Line
        /// (the cloud stand-in), its answer reaches the guest through the Help Desk bot, and its /agent hands the chat to
        /// the queue's agents.
        /// </summary>
        [Fact]
        public async Task AnOutsideBotAnswersATeamsGuestOverDirectLineThenHandsTheChatToTheAgents()
        {
            const string guest = "sam.agent@chimelocal.onmicrosoft.com", faq = "6e7f8091-2b3c-4d5e-9fa0-1b2c3d4e5f60";
            var live = new LiveQueue();
            var cloud = new HttpClient { BaseAddress = new Uri(ChimeSettings.WebServer.DirectLineUrl) };
            try
            {
                await live.Start();
                // The queue id is appended to every text, so texts stored by earlier runs or for
                // other queues are never matched. For queue 17 the question is "My printer jams
                // 17".
                string tag = " " + live.Test.QueueId, question = "My printer jams" + tag, answer = "Open the front cover and pull the paper out" + tag;
                var registered = await live.Post("Admin/bots", new { BotName = "Printer FAQ", BotId = faq, BotSecret = "printer-faq-directline-secret", Description = "Printer FAQ" + tag });
                // On success the admin route's body contains "true".
                Assert.Contains("true", await registered.Content.ReadAsStringAsync());
                // the bot's messages reach the guest through the queue's ChatBotMessage text (a new queue's is its placeholder)
                var texts = new { Resources = new { ChatBotMessage = new { Type = "ChatBotMessage", ContentType = "text/plain", Text = "@Model.BotName: @Model.Text" } } };
                Assert.True((await live.Post($"Queue/{live.Test.QueueId}/textresource", texts)).IsSuccessStatusCode);
                // Looked up by its tagged Description, because the list also holds bots registered
                // by earlier runs.
                var bot = JArray.Parse(await live.Chime.GetStringAsync("Admin/bots")).Single(b => (string)b["Description"] == "Printer FAQ" + tag);
                Assert.Contains("Success", await (await live.Post($"Queue/{live.Test.QueueId}/Bot", bot)).Content.ReadAsStringAsync());
                await QueueFlowTests.Until(() => live.Queue.Bots.Any()); // the host handles the pipe's commands in order: the texts first

                Task BotWrites(string text, string conversationId) => cloud.PostAsync("stand-in/directline/bot-messages", TeamsBotTests.Json(new { bot = faq, text, conversationId }));
                var session = await live.Waiting(async () =>
                {
                    var sent = await TeamsBotTests.WriteAsTeamsUser(guest, live.Test.QueueId, question);
                    JToken directLine = null;
                    for (var i = 0; i < 100 && directLine == null; i++)
                    {
                        await Task.Delay(100);
                        directLine = JArray.Parse(await cloud.GetStringAsync($"stand-in/bots/conversations?bot={faq}")).FirstOrDefault(c => c["activities"].Any(a => (string)a["text"] == question));
                    }
                    Assert.NotNull(directLine);
                    await BotWrites(answer, (string)directLine["id"]);
                    // The guest sees "Printer FAQ: <answer>" because the ChatBotMessage text set
                    // above is "@Model.BotName: @Model.Text".
                    Assert.Contains(await TeamsBotTests.BotSent(guest, a => a.ToString().Contains("Printer FAQ: " + answer)), m => m.ToString().Contains("Printer FAQ: " + answer));
                    // /agent is sent only after the answer reached the guest, so the handover
                    // follows the answer.
                    await BotWrites("/agent", (string)directLine["id"]);
                    return (string)sent["conversationId"];
                });
                // session?. makes a null result fail the assertion instead of throwing.
                Assert.Equal(SessionState.Waiting, session?.State);
            }
            finally
            {
                cloud.Dispose();
                await live.Stop();
            }
        }
    }
}
