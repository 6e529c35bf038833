/*
 * Gives a test queue a bot, a name with quotes in it, and a Teams channel in a fixed team. It then
 * signs in the directory's administrator to Chime over HTTP. The test downloads the queue's Teams
 * package and checks the manifest's bot id, short name and icon entries. It checks that a cached
 * manifest is renumbered to this build's version with its revision kept. Last, it installs the
 * package and waits for the team's app list in Graph to show the queue's name.
 */
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using Chime.DirectoryServices.GraphApi;
using Chime.Tests.DataLayer;
using Chime.Tests.QueueHost;
using Chime.Tests.Web;
using DataLayer;
using DataLayer.Data;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Chime.Tests.Bots
{
    /// <summary>
    /// A queue's Teams app package through the admin routes, with the directory's administrator signed in at the
    /// Microsoft cloud stand-in (whose Graph keeps the app catalog and the team's apps).
    /// </summary>
    [Collection("Settings")]
    public class TeamsPackageTests
    {
        /// <summary>
        /// The team that the queue's routing names and whose installed apps are checked at the end.
        /// </summary>
        private const string Team = "e5b4a7c6-9f8b-41cd-b2a5-6a7b8c9d0e1f";

        [Fact]
        public async Task AQueuesTeamsPackageCarriesItsBotAndIsInstalledInTheTeamThroughGraph()
        {
            new SignInTests(); // the directory's administrator is Chime's
            var test = new TestQueue(withBot: true);
            using (var db = DataExtensions.GetContext())
            {
                // GetQueueName later reads this stored name back, so the zip entry and the
                // manifest's short name are compared with the name exactly as stored, quotes
                // included.
                db.Queues.Single(q => q.QueueID == test.QueueId).Name = "Help \"desk\" " + test.QueueId; // quotes that the manifest's JSON escapes
                db.SubmitChanges();
            }
            // The bot id that the manifest must carry and that names the cached manifest file.
            var bot = AlertData.Instance.GetLoginCredentialsForQueue(test.QueueId).BotId;
            var routing = QueueData.Instance.GetRoutingSettingsForQueue(test.QueueId);
            routing.TeamsChannel = new global::DataLayer.DTOs.TeamsChannel { TeamId = Team, ChannelId = "19:general-helpdesk@thread.tacv2" };
            QueueData.Instance.UpdateRoutingSettingsForQueue(test.QueueId, routing);
            // The finally block runs even when sign-in or an assertion throws, so later tests in
            // the Settings collection point at the test database.
            try
            {
                using (SignInTests.StartChime())
                using (var admin = SignInTests.NewBrowser())
                {
                    var login = await admin.GetAsync("Login");
                    // Login redirects to the sign-in form; posting the administrator's credentials
                    // redirects again, and following that redirect completes the sign-in.
                    await admin.GetAsync((await SignInTests.SignInForm(admin, login.Headers.Location, SignInTests.Admin, "Ada-pass-1")).Headers.Location);

                    var queueName = QueueData.Instance.GetQueueName(test.QueueId);
                    // The route returns a zip of zips, one inner archive per queue, named after
                    // the queue.
                    using (var packages = new ZipArchive(await admin.GetStreamAsync($"Queues/{test.QueueId}/TeamsPackage")))
                    using (var package = new ZipArchive(packages.GetEntry(queueName + ".zip").Open()))
                    {
                        var manifest = JObject.Parse(new System.IO.StreamReader(package.GetEntry("manifest.json").Open()).ReadToEnd());
                        Assert.Equal((bot, queueName), ((string)manifest["bots"][0]["botId"], (string)manifest["name"]["short"]));
                        // Each icon the manifest names must be an entry of the same package.
                        Assert.All(new[] { "color", "outline" }, icon => Assert.NotNull(package.GetEntry((string)manifest["icons"][icon])));
                    }

                    // a manifest cached by an earlier version is given this version's number, keeping its revision
                    await admin.GetStringAsync($"Queues/{test.QueueId}/Manifest");
                    var cached = System.IO.Path.Combine(ChimeSH.Modules.Queues.AppPackageModule.TeamAppManifestPath, bot + ".json");
                    var earlier = JObject.Parse(System.IO.File.ReadAllText(cached));
                    earlier["version"] = "1.0.0.7";
                    System.IO.File.WriteAllText(cached, earlier.ToString());
                    var version = typeof(ChimeSH.ChimeService).Assembly.GetName().Version.ToString(3) + ".7";
                    Assert.Equal(version, (string)JObject.Parse(await admin.GetStringAsync($"Queues/{test.QueueId}/Manifest"))["version"]);

                    var operation = JObject.Parse(await (await admin.PostAsync($"Queues/{test.QueueId}/InstallTeamsPackages", null)).Content.ReadAsStringAsync());
                    JToken progress = null; // null until the installation's first message
                    // Polls until IsComplete is true. A missing IsComplete casts to null and keeps
                    // the loop polling. progress keeps the last reply, so the next assertion
                    // prints the whole message on an error.
                    await QueueFlowTests.Until(() => (bool?)(progress = JToken.Parse(admin.GetStringAsync($"Queues/TeamsInstallProgress/{operation["operationId"]}").Result)).SelectToken("IsComplete") == true);
                    Assert.False((bool)progress["IsError"], progress.ToString());
                    // Graph may fill either the app's definition or the app itself, so a match on
                    // either display name counts.
                    Assert.Contains(await ADHelperGraph.GetAppsForTeam(Team), app => app.TeamsAppDefinition?.DisplayName == queueName || app.TeamsApp?.DisplayName == queueName);
                }
            }
            finally
            {
                DatabaseFixture.PointAtTestDatabase();
            }
        }
    }
}
