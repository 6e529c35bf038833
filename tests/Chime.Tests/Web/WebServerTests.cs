/*
 * Starts Chime's OWIN web server in-process on a local port and checks three behaviours: the
 * public queue list includes a fresh test queue, the database health check answers 200, and the
 * admin and queue routes refuse an anonymous caller.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Chime.Tests.DataLayer;
using Microsoft.Owin.Hosting;
using Xunit;

namespace Chime.Tests.Web
{
    /// <summary>
    /// Chime's web server as ChimeService starts it (WebApp.Start of the OWIN Startup, Nancy modules).
    /// </summary>
    [Collection("Settings")]
    public class WebServerTests
    {
        [Fact]
        public async Task ThePublicApiAndHealthAnswerAndTheAdminNeedsASignIn()
        {
            var queue = new TestQueue();
            var url = "http://127.0.0.1:18080/Chime/";
            var options = new StartOptions();
            options.Urls.Add(url);
            // Disposing the returned handle shuts the server down when the using block ends.
            using (WebApp.Start<ChimeSH.Startup.Startup>(options))
            using (var client = new HttpClient { BaseAddress = new Uri(url) })
            {
                var queues = await client.GetStringAsync("Api/GetQueues");
                // Matching the id followed by a comma avoids matching a longer id that merely
                // starts with the same digits.
                Assert.Contains($"\"id\":{queue.QueueId},", queues);

                Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("API/Health/Status/DB")).StatusCode);

                var admin = await client.GetAsync("Admin/GetTRGs");
                Assert.False(admin.IsSuccessStatusCode);
                Assert.Contains("not authenticated", await admin.Content.ReadAsStringAsync());
                var agents = await client.GetAsync($"Queue/GetAgents/{queue.QueueId}");
                // HttpClient follows the redirect, so the final request URI ends at the sign-in
                // endpoint.
                Assert.EndsWith("/oauth2/authorize", agents.RequestMessage.RequestUri.AbsolutePath); // sent to sign in
            }
        }
    }
}
