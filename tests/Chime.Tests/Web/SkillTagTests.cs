/*
 * Creates two skill tags through the BestMatch admin routes on a signed-in in-process server. It
 * applies both tags to the test queue's agent and one to the queue's routing. It then reads the
 * tags back through the public Api routes.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Chime.Tests.Bots;
using Chime.Tests.DataLayer;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Chime.Tests.Web
{
    [Collection("Settings")]
    public class SkillTagTests
    {
        /// <summary>
        /// An administrator makes skill tags and sets them for an agent (/BestMatch) and for the queue's routing; the
        /// public API reads back the agent's and the queue's tags.
        /// </summary>
        [Fact]
        public async Task SkillTagsSetForAnAgentAndAQueueAreReadBackThroughThePublicApi()
        {
            var queue = new TestQueue();
            var url = "http://127.0.0.1:18121/Chime/";
            using (SignedInStartup.Start(url, queue))
            using (var client = new HttpClient { BaseAddress = new Uri(url) })
            {
                // Posts the text and an icon and returns the response's data object, which carries
                // the tag's BestMatchID and Text.
                async Task<JToken> Tag(string text) => JObject.Parse(await (await client.PostAsync("BestMatch/CreateTag", TeamsBotTests.Json(new JObject { ["text"] = text, ["icon"] = "fa-print" }))).Content.ReadAsStringAsync())["data"];
                // The queue id makes the tag texts differ between test runs.
                var printers = await Tag("Printers " + queue.QueueId);
                var network = await Tag("Network " + queue.QueueId);

                var set = JObject.Parse(await (await client.PostAsync($"BestMatch/SetTags/{queue.AgentId}", TeamsBotTests.Json(new JObject { ["tagIDs"] = new JArray(printers["BestMatchID"], network["BestMatchID"]) }))).Content.ReadAsStringAsync());
                Assert.Equal(2, (int)set["data"]["applied"]);
                var agentTags = JArray.Parse(await client.GetStringAsync("Api/GetAgentSkillTags/" + Uri.EscapeDataString(queue.AgentUri)));
                // Sorting descending puts "Printers …" before "Network …", so the check does not
                // depend on the order the API returns.
                Assert.Equal(new[] { (string)printers["Text"], (string)network["Text"] }, agentTags.Select(t => (string)t["Text"]).OrderByDescending(t => t));

                // The routing object is fetched whole, its tag list replaced by the network tag
                // alone, and posted back whole.
                var routing = JObject.Parse(await client.GetStringAsync($"Queue/{queue.QueueId}/routing"));
                routing["QueueRoutingTags"] = new JArray(network);
                Assert.True((await client.PostAsync($"Queue/{queue.QueueId}/routing", TeamsBotTests.Json(routing))).IsSuccessStatusCode);
                var queueTags = JArray.Parse(await client.GetStringAsync($"Api/GetQueueSkillTags/{queue.QueueId}"));
                // Single also proves the queue has no other tag.
                Assert.Equal((string)network["Text"], (string)queueTags.Single()["Text"]);
            }
        }
    }
}
