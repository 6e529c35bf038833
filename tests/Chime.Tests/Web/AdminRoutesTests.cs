using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Chime.Tests.DataLayer;
using Chime.Utils;
using DataLayer;
using Microsoft.Owin.Hosting;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Chime.Tests.Web
{
    /// <summary>
    /// The queue and dashboard routes of the web admin as it calls them, by a signed-in administrator.
    /// </summary>
    [Collection("Settings")]
    public class AdminRoutesTests
    {
        private static async Task AsAdministratorOf(TestQueue queue, Func<HttpClient, Task> use)
        {
            var url = "http://127.0.0.1:18120/Chime/";
            using (SignedInStartup.Start(url, queue))
            using (var client = new HttpClient { BaseAddress = new Uri(url) })
            {
                await use(client);
            }
        }

        private static StringContent Json(JToken body) => new StringContent(body.ToString(), Encoding.UTF8, "application/json");

        [Fact]
        public async Task AQueueMadeWithoutALicenceKeepsItsTextsAndAnUnverifiedLicenceReadsExpired()
        {
            var licensed = new TestQueue();
            AdminData.Instance.AddLicenses(new[] { new LicenseKey { Key = "free-licence-" + Guid.NewGuid() } });
            await AsAdministratorOf(licensed, async client =>
            {
                var created = await client.PostAsync("Queue", Json(new JObject { ["name"] = "Walk-in desk " + licensed.QueueId, ["description"] = "", ["queueMode"] = 1, ["language"] = 1, ["license"] = -1, ["dispatcherID"] = 1 }));
                var id = (int)JObject.Parse(await created.Content.ReadAsStringAsync())["queueId"];

                var texts = JObject.Parse(await client.GetStringAsync($"Queue/{id}/textresources"));
                texts["Resources"]["WelcomeMessage"]["Text"] = "Welcome to the walk-in desk";
                texts["Resources"]["SeekerLeft"]["Text"] = "The guest has left";
                Assert.True((await client.PostAsync($"Queue/{id}/textresource", Json(texts))).IsSuccessStatusCode);
                var saved = JObject.Parse(await client.GetStringAsync($"Queue/{id}/textresources"))["Resources"];
                Assert.Equal("Welcome to the walk-in desk", (string)saved["WelcomeMessage"]["Text"]);
                Assert.Equal("The guest has left", (string)saved["SeekerLeft"]["Text"]);

                Assert.All(JObject.Parse(await client.GetStringAsync("Queue/options"))["licenses"], l => Assert.True((bool)l["expired"]));
                Assert.True((bool)JObject.Parse(await client.GetStringAsync($"Queue/{licensed.QueueId}/details"))["license"]["expired"]);
            });
        }

        [Fact]
        public async Task TheDashboardAnswersAndEachMonitoringFilterGetsItsOwnSessions()
        {
            var queue = new TestQueue();
            queue.LogAnsweredSession("How do I reset my password?", "Use the self-service portal.");
            await AsAdministratorOf(queue, async client =>
            {
                var data = JObject.Parse(await client.GetStringAsync($"Dashboard/GetDashboardData?queueId={queue.QueueId}&start={DateTime.UtcNow.AddHours(-1):o}&stop={DateTime.UtcNow.AddMinutes(1):o}"));
                Assert.NotNull(data["SessionsArray"]["data"]);

                async Task<int> Total(string filter) => (int)JObject.Parse(await client.GetStringAsync($"Dashboard/GetMonitoringDetails?id={queue.QueueId}&stateFilter={filter}"))["total"];
                Assert.Equal(1, await Total("completed"));
                Assert.Equal(0, await Total("dropped"));
                Assert.Equal(1, await Total("all"));
            });
        }
    }
}
