/*
 * Drives Chime's directory jobs end to end: each test starts Chime's web server, signed in as a
 * new test queue's administrator, at a fixed address, and Chime reaches Microsoft Graph at the
 * address in settings.xml. The search test reads Directory/Search's JSON. The presence test adds
 * an expert if needed, turns on application presence polling with a short interval, changes the
 * user's presence through the Graph address's own route and polls Chime's presence API until the
 * change shows. The group test posts an AD group and reads the experts table. Settings the tests
 * change are put back in a finally block.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Chime.Settings;
using Chime.Tests.Bots;
using Chime.Tests.DataLayer;
using Chime.Tests.Web;
using ChimeSH.PresencePolling;
using DataLayer;
using DataLayer.Data;
using DataLayer.DTOs;
using Microsoft.Owin.Hosting;
using QueueBot.Core;
using Xunit;

namespace Chime.Tests.DirectoryServices
{
    /// <summary>
    /// Chime's directory jobs through Microsoft Graph, answered by the Microsoft cloud stand-in that test.sh starts
    /// (tenant, app and Graph address from settings.xml), with a queue's administrator signed in.
    /// </summary>
    [Collection("Settings")]
    public class GraphDirectoryTests
    {
        /// <summary>
        /// Every test binds this same address, so each must dispose its server before the next
        /// starts; the shared "Settings" collection keeps xUnit from running them at once.
        /// </summary>
        private const string Url = "http://127.0.0.1:18082/Chime/";

        [Fact]
        public async Task DirectorySearchFindsTheMatchingUsersAndNotTheOthers()
        {
            // The client and then the server are disposed at the end of the block, which frees the
            // address.
            using (var client = SignIn(new TestQueue(), out var server))
            using (server)
            {
                var found = await client.GetStringAsync("Directory/Search?fragment=Agent&type=User&queueId=0");
                // The quotes around the address make this match a whole JSON string value, not a
                // piece of a longer one.
                Assert.Contains("\"sip:alex.agent@chimelocal.onmicrosoft.com\"", found);
                Assert.Contains("\"Sam Agent\"", found);
                // The excluded accounts are checked by a part of their address, so any mention of
                // them in the response fails the test.
                Assert.DoesNotContain("ada.admin", found);
                Assert.DoesNotContain("gus.guest", found);
            }
        }

        [Fact]
        public async Task PresencePollingRecordsAnAgentsChangedPresence()
        {
            const string upn = "nora.night@chimelocal.onmicrosoft.com";
            var queue = new TestQueue();
            using (var db = DataExtensions.GetContext())
            {
                // The database outlives the test, so the expert is created only when no expert has
                // this URI yet.
                if (!db.Experts.Any(e => e.URI == "sip:" + upn))
                {
                    AdminData.Instance.CreateExpert(new CreateExpertModel { sip = "sip:" + upn, firstName = "Nora", lastName = "Night", email = upn, loginName = upn, maxConcur = 2, maxDay = 20, organizationName = "Default" }, null);
                }
            }

            ExpertPool.Instance.UpdatePool();
            // Both settings are saved as one tuple so that the finally block can restore them even
            // when an assertion throws.
            var engine = (ChimeSettings.Engine.UseApplicationPresencePolling, ChimeSettings.Engine.PresencePollInterval);
            ChimeSettings.Engine.UseApplicationPresencePolling = true;
            // Polls every 500 ms; PresenceSeen waits up to 40 × 250 ms = 10 s, so many poll cycles
            // fit in that wait.
            ChimeSettings.Engine.PresencePollInterval = 500;
            try
            {
                using (var client = SignIn(queue, out var server))
                using (server)
                {
                    // Presence is set before the first visit, so the first poll can already see
                    // Available.
                    await SetPresence(client, upn, "Available");
                    await client.GetAsync(""); // the first signed-in visit starts the polling
                    await PresenceSeen(client, "Available", "sip:" + upn);
                    await SetPresence(client, upn, "Busy");
                    await PresenceSeen(client, "Busy", "sip:" + upn);
                }
            }
            finally
            {
                // Polling is stopped before the settings are restored, so no poller keeps running
                // into later tests.
                PresencePoller.StopPolling();
                (ChimeSettings.Engine.UseApplicationPresencePolling, ChimeSettings.Engine.PresencePollInterval) = engine;
            }
        }

        [Fact]
        public async Task AnAdGroupsMembersAreMadeExperts()
        {
            using (var client = SignIn(new TestQueue(), out var server))
            using (server)
            {
                var response = await client.PostAsync("Admin/CreateExpertADGroup", TeamsBotTests.Json(new { adGroupName = "Support Staff", maxDay = 20, maxConcur = 2, organizationName = "Default" }));
                // The response body is the assertion's message, so a failure shows Chime's error.
                Assert.True(response.IsSuccessStatusCode, await response.Content.ReadAsStringAsync());
            }

            // Read straight from the database once the server is gone.
            using (var db = DataExtensions.GetContext())
            {
                var experts = db.Experts.Select(e => e.URI).ToList();
                Assert.Contains("sip:sam.agent@chimelocal.onmicrosoft.com", experts);
                Assert.DoesNotContain("sip:gus.guest@chimelocal.onmicrosoft.com", experts);
            }
        }

        /// <summary>Chime's web server with the queue's administrator signed in.</summary>
        private static HttpClient SignIn(TestQueue queue, out IDisposable server)
        {
            server = SignedInStartup.Start(Url, queue);
            return new HttpClient { BaseAddress = new Uri(Url) };
        }

        /// <summary>The user changes their presence in Teams (the stand-in's own call).</summary>
        private static async Task SetPresence(HttpClient client, string upn, string availability)
        {
            var url = new Uri(new Uri(ChimeSettings.Directory.AzureAD.GraphApiEndpoint), "/stand-in/presence/" + upn);
            // The URI is absolute, so the client's base address plays no part here.
            var response = await client.PostAsync(url, TeamsBotTests.Json(new { availability }));
            response.EnsureSuccessStatusCode();
        }

        private static async Task PresenceSeen(HttpClient client, string availability, string sip)
        {
            var seen = "";
            // The loop runs at least once because seen starts empty. It stops early once the
            // compact JSON has the wanted availability; otherwise it stops after 40 tries.
            for (var wait = 0; wait < 40 && !seen.Contains($"\"availability\":\"{availability}\""); wait++)
            {
                await Task.Delay(250);
                seen = await client.GetStringAsync("Api/AgentPresence/" + sip);
            }

            // After the last try this fails and shows the last response that was read.
            Assert.Contains($"\"availability\":\"{availability}\"", seen);
        }
    }
}
