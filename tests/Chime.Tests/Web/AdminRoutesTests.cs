/*
 * Drives the web admin's queue, dashboard, control-panel, licence, health and SMTP routes over
 * real HTTP, against a self-hosted app that is already signed in as an administrator. Each test
 * builds a TestQueue and hands a callback to AsAdministratorOf, which starts the host, sends
 * requests through the callback and disposes the host afterwards. Tests then assert on the JSON
 * the routes return. Several tests change static state (ChimeSettings, LiveQueue.Records, the
 * loaded settings file) and put it back in finally blocks. The "Settings" collection keeps these
 * tests from running in parallel with other tests in that collection.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Chime.Settings;
using Chime.Tests.Bots;
using Chime.Tests.DataLayer;
using Chime.Tests.HealthMonitor;
using Chime.Tests.QueueHost;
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
        /// <summary>
        /// Every test uses the same fixed loopback address. This works because xUnit runs the tests
        /// of one class one after another.
        /// </summary>
        private static async Task AsAdministratorOf(TestQueue queue, Func<HttpClient, Task> use)
        {
            // The trailing slash matters: relative paths such as "Queue" resolve under /Chime/.
            // Without it, they would replace the "Chime" segment.
            var url = "http://127.0.0.1:18120/Chime/";
            using (SignedInStartup.Start(url, queue))
            using (var client = new HttpClient { BaseAddress = new Uri(url) })
            {
                // The await sits inside both using blocks, so the host stays up until every
                // request in the callback has finished. It is disposed even if an assertion
                // throws.
                await use(client);
            }
        }

        [Fact]
        public async Task AQueueMadeWithoutALicenceKeepsItsTextsAndAnUnverifiedLicenceReadsExpired()
        {
            var licensed = new TestQueue();
            // The Guid suffix makes the key new on each run. The key is never verified, so the
            // options route should report it as expired.
            AdminData.Instance.AddLicenses(new[] { new LicenseKey { Key = "free-licence-" + Guid.NewGuid() } });
            await AsAdministratorOf(licensed, async client =>
            {
                // The QueueId is appended to the name so each run creates a queue with a distinct
                // name.
                var created = await client.PostAsync("Queue", TeamsBotTests.Json(new JObject { ["name"] = "Walk-in desk " + licensed.QueueId, ["description"] = "", ["queueMode"] = 1, ["language"] = 1, ["license"] = -1, ["dispatcherID"] = 1 }));
                var id = (int)JObject.Parse(await created.Content.ReadAsStringAsync())["queueId"];

                // Round trip: the whole resource set is fetched, two texts are edited, and the
                // whole object is posted back. The other texts are resent unchanged.
                var texts = JObject.Parse(await client.GetStringAsync($"Queue/{id}/textresources"));
                texts["Resources"]["WelcomeMessage"]["Text"] = "Welcome to the walk-in desk";
                texts["Resources"]["SeekerLeft"]["Text"] = "The guest has left";
                Assert.True((await client.PostAsync($"Queue/{id}/textresource", TeamsBotTests.Json(texts))).IsSuccessStatusCode);
                var saved = JObject.Parse(await client.GetStringAsync($"Queue/{id}/textresources"))["Resources"];
                Assert.Equal("Welcome to the walk-in desk", (string)saved["WelcomeMessage"]["Text"]);
                Assert.Equal("The guest has left", (string)saved["SeekerLeft"]["Text"]);
                // The preview renders the text against a model. An unknown member such as
                // NoSuchVariable still returns 200, with the error shown in a red div.
                var preview = await client.PostAsync("Queues/PreviewText", TeamsBotTests.Json(new { textResource = "Hi @Model.NoSuchVariable" }));
                // The status code and the parsed body are joined into one string so that one regex
                // checks both. JToken.Parse unwraps the JSON string into its plain text.
                Assert.Matches("^200 <div style=\"color:red\">[^<]*does not contain a definition for 'NoSuchVariable'", $"{(int)preview.StatusCode} {JToken.Parse(await preview.Content.ReadAsStringAsync())}");

                // Assert.All also passes when no licences are listed at all.
                Assert.All(JObject.Parse(await client.GetStringAsync("Queue/options"))["licenses"], l => Assert.True((bool)l["expired"]));
                // This checks the TestQueue's own queue, not the one created above.
                Assert.True((bool)JObject.Parse(await client.GetStringAsync($"Queue/{licensed.QueueId}/details"))["license"]["expired"]);
            });
        }

        [Fact]
        public async Task AnAgentAddedToAQueueIsListedAndIsRemovedByHisGuid()
        {
            var queue = new TestQueue();
            // The agent comes from a second TestQueue, so it is not already a member of queue.
            var agentId = new TestQueue().AgentId;
            await AsAdministratorOf(queue, async client =>
            {
                Assert.True((await client.PostAsync($"Queue/AddExpert/{queue.QueueId}", TeamsBotTests.Json(new[] { new { id = agentId } }))).IsSuccessStatusCode);
                // Single throws if the agent is listed zero times or more than once, so a
                // duplicate add also fails the test.
                var added = JObject.Parse(await client.GetStringAsync($"Queue/GetAgents/{queue.QueueId}"))["experts"].Single(e => (int)e["id"] == agentId);

                // The removal route is keyed by the Guid from the listing, not by the numeric id.
                Assert.True((await client.PostAsync($"Queue/removeexpert/{queue.QueueId}/{added["Guid"]}", TeamsBotTests.Json(new { }))).IsSuccessStatusCode);
                Assert.DoesNotContain(JObject.Parse(await client.GetStringAsync($"Queue/GetAgents/{queue.QueueId}"))["experts"], e => (int)e["id"] == agentId);
            });
        }

        [Fact]
        public async Task TheDashboardAnswersAndEachMonitoringFilterGetsItsOwnSessions()
        {
            var queue = new TestQueue();
            // The session is logged before the host starts, so the dashboard reads it from stored
            // data.
            queue.LogAnsweredSession("How do I reset my password?", "Use the self-service portal.");
            await AsAdministratorOf(queue, async client =>
            {
                // The window runs from an hour ago to one minute ahead, so it covers the session
                // just logged. The "o" format sends round-trip timestamps.
                var data = JObject.Parse(await client.GetStringAsync($"Dashboard/GetDashboardData?queueId={queue.QueueId}&start={DateTime.UtcNow.AddHours(-1):o}&stop={DateTime.UtcNow.AddMinutes(1):o}"));
                // Assert.Single returns the only data point, and its value must be 1.
                Assert.Equal(1, (int)Assert.Single(data["SessionsArray"]["data"])["value"]);

                // Expected totals: the one answered session counts under "completed" and "all" but
                // not under "dropped".
                async Task<int> Total(string filter) => (int)JObject.Parse(await client.GetStringAsync($"Dashboard/GetMonitoringDetails?id={queue.QueueId}&stateFilter={filter}"))["total"];
                Assert.Equal(1, await Total("completed"));
                Assert.Equal(0, await Total("dropped"));
                Assert.Equal(1, await Total("all"));
            });
        }

        [Fact]
        public async Task TheControlPanelShowsAnEnabledQueueWhoseHostHasExitedAsStopped()
        {
            var queue = new TestQueue();
            QueueData.Instance.SetEnabled(queue.QueueId, true);
            // "true" exits at once, so after WaitForExit this is a process that has already ended.
            var exited = Process.Start(new ProcessStartInfo("true") { UseShellExecute = false });
            exited.WaitForExit();
            // The queue is enabled in the data, but its registered host process has exited. The
            // panel must show its status as false.
            LiveQueue.Records[queue.QueueId] = new ChimeSH.QueueRecord(queue.QueueId, new int[0]) { QueueProcess = exited };
            try
            {
                await AsAdministratorOf(queue, async client =>
                {
                    var panel = JArray.Parse(await client.GetStringAsync("Admin/GetControlPanel"));
                    Assert.False((bool)panel.Single(q => (int)q["queueID"] == queue.QueueId)["status"]);
                });
            }
            finally
            {
                // The record is removed so that later tests do not see this dead host.
                LiveQueue.Records.TryRemove(queue.QueueId, out _);
            }
        }

        [Fact]
        public async Task ALicenceKeyUploadedIsRefusedWhenItCannotBeVerified()
        {
            await AsAdministratorOf(new TestQueue(), async client =>
            {
                // A fresh random key cannot be verified, and the route answers 406 NotAcceptable.
                var added = await client.PostAsync("Admin/AddLicenses", TeamsBotTests.Json(new JObject { ["superKey"] = "AAAA-BBBB-CCCC-" + Guid.NewGuid() }));
                Assert.Equal(HttpStatusCode.NotAcceptable, added.StatusCode);
            });
        }

        [Fact]
        public async Task TheStatusPageReportsTheDatabaseDirectoryServiceAccountAndSmtpChecksPassing()
        {
            (ChimeSettings.Smtp.SmtpServer, ChimeSettings.Smtp.SmtpPort) = ("127.0.0.1", new SmtpSink().Port);
            // The SMTP settings point at a local SmtpSink's port, so the SMTP check has a listener
            // to reach.
            try
            {
                await AsAdministratorOf(new TestQueue(), async client =>
                {
                    var status = JObject.Parse(await client.GetStringAsync("Admin/Health"));
                    // The second argument is the failure message, so the route's own error text
                    // appears if the check fails.
                    Assert.True((bool)status["SQLConnectionHealthy"], (string)status["DBError"]);
                    Assert.True((bool)status["DirectoryConnected"], (string)status["DirectoryError"]);
                    Assert.True((bool)status["ServiceAccountHealthy"], (string)status["ServiceAccountError"]);
                    Assert.True((bool)status["SmtpValid"]);
                });
            }
            finally
            {
                DatabaseFixture.PointAtTestDatabase();
            }
        }

        [Fact]
        public async Task SmtpSettingsSavedThroughTheAdminAreReadBackFromSettingsXml()
        {
            // Settings are loaded from a temporary copy so that saves never write to the real
            // settings.xml.
            var file = Path.GetTempFileName();
            File.Copy("settings.xml", file, true);
            var database = ChimeSettings.DB.ConnectionString;
            XmlConfigurationManager.Initialize(file);
            // The connection string is read before the reload and set again after it, so the test
            // database connection survives.
            ChimeSettings.DB.ConnectionString = database;
            try
            {
                await AsAdministratorOf(new TestQueue(), async client =>
                {
                    var saved = new JObject { ["host"] = "mail.chime.test", ["port"] = 587, ["username"] = "mailer", ["Sender"] = "desk@chime.test", ["pw"] = "s3cret pass", ["useSSL"] = true, ["AdditionalRecipients"] = new JArray("ops@chime.test") };
                    Assert.True((await client.PostAsync("Admin/SaveSmtpSettings", TeamsBotTests.Json(saved))).IsSuccessStatusCode);
                    // Reloading from the file makes GetSmtpSettings return what was written to
                    // disk, not values still held in memory.
                    XmlConfigurationManager.Initialize(file);
                    var read = JObject.Parse(await client.GetStringAsync("Admin/GetSmtpSettings"));
                    // Comparing the fields as arrays reports every mismatch in one assertion.
                    Assert.Equal(new object[] { "mail.chime.test", 587, "mailer", "desk@chime.test", true, "ops@chime.test" }, new object[] { (string)read["SmtpServer"], (int)read["SmtpPort"], (string)read["SmtpUsername"], (string)read["SmtpSenderAddress"], (bool)read["SmtpUseSSL"], (string)read["SmtpAdditionalRecipients"][0] });
                    // The password must not appear in plain text in the file, yet after the reload
                    // it must read back in clear.
                    Assert.DoesNotContain("s3cret pass", File.ReadAllText(file));
                    Assert.Equal("s3cret pass", ChimeSettings.Smtp.SmtpPasswordClear);
                });
            }
            finally
            {
                // The temporary copy is deleted, then settings are pointed back at the test
                // database.
                File.Delete(file);
                DatabaseFixture.PointAtTestDatabase();
            }
        }
    }
}
