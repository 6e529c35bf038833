/*
 * Requests each rendered page with a queue's creator signed in and checks that it answers 200 with
 * a text from its model in the body. The setup creates what the pages show: a queue with a bot, an
 * outage, and an answered session whose id feeds the session detail pages. The test ends by
 * resolving the outage through the dashboard route. The outage must then leave the active list but
 * stay in the queue's list of outages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Chime.Tests.DataLayer;
using DataLayer;
using DataLayer.Data;
using DataLayer.DTOs.Outage;
using Microsoft.Owin.Hosting;
using Xunit;

namespace Chime.Tests.Web
{
    /// <summary>
    /// The pages Chime renders (views under out/Views, the transcript template in Content/), through Chime's own
    /// Startup with a queue's manager signed in.
    /// </summary>
    [Collection("Settings")]
    public class ViewTests
    {
        private const string Url = "http://127.0.0.1:18084/Chime/";

        private static IDisposable Start(TestQueue queue)
        {
            return SignedInStartup.Start(Url, queue);
        }

        [Fact]
        public async Task EachPageAnswersWithItsModel()
        {
            var queue = new TestQueue(withBot: true);
            var queueName = QueueData.Instance.GetQueueName(queue.QueueId);
            string queueUri;
            using (var db = DataExtensions.GetContext())
            {
                // The queue's channel URI is the key in the QueueSession page's path.
                queueUri = db.Queues.Single(q => q.QueueID == queue.QueueId).Channel.URI;
            }
            OutageData.Instance.CreateOutage(new CreateOutageModel { queueID = queue.QueueId, title = "Mail is down", body = "We are on it" }, queue.CreatorUri);
            // The queue is new, so its only active outage is the one just created.
            var outageId = OutageData.Instance.GetActiveOutagesInQueue(queue.QueueId).Single().OutageID;
            // LogAnsweredSession returns the session's GUID, which is mapped here to the SessionID
            // the detail routes take.
            var sessionId = DashboardData.Instance.GetSessionDetails(queue.LogAnsweredSession("My printer jams", "Try tray 2")).SessionID;
            // The CardDesigner form is built here and posted after the GET pages.
            var cardDesigner = new FormUrlEncodedContent(new Dictionary<string, string> { { "textResource", "Welcome to @Model.QueueName" }, { "type", "2" }, { "ContentType", "text/plain" } });
            using (Start(queue))
            using (var client = new HttpClient { BaseAddress = new Uri(Url) })
            {
                // Each page path is paired with a text its body must contain. Unknown ids such as
                // -5 must still answer 200 with a message.
                var pages = new (string Path, string Expected)[]
                {
                    ("", SignedInStartup.UserName),
                    ("Home/NotAuthorized", SignedInStartup.UserName),
                    ($"webclient?id={queue.QueueId}", queueName),
                    ("webclient?id=-5", "No queue with id -5"),
                    ("webclient/Status", queueName),
                    ("Admin/PreviewWebClient/1", "Preview of the web client"),
                    ("Admin/CustomFormBuilder", SignedInStartup.UserName),
                    ($"Home/ChatRoom/{queue.QueueId}", queueName),
                    ($"Home/ManagerRoom/{queue.QueueId}", queueName),
                    ($"Session/QueueSession/{queueUri}", queueName),
                    ($"Session/SessionDetails/{sessionId}/html", "My printer jams"),
                    ($"Session/SessionDetails/{sessionId}/pdf", "window.print()"),
                    ($"Outages/QueueOutageView/{queue.QueueId}", "Mail is down"),
                    ($"Outages/ViewOutage/{outageId}", "We are on it"),
                    ("Queues/SystemVariablesHelp", "@Model.QueueName"),
                    ($"Tabs/Queue/{queue.QueueId}", $"#!/queue/{queue.QueueId}"),
                    ("Tabs/Login", Chime.Settings.ChimeSettings.Directory.AzureAD.AuthorityHost),
                };
                // All responses are gathered before any check, so the failure message below can
                // name the page that failed.
                var answers = pages.Select(p => (p.Path, p.Expected, Response: client.GetAsync(p.Path).Result)).ToList();
                answers.Add(("Utility/CardDesigner", "Welcome to @Model.QueueName", await client.PostAsync("Utility/CardDesigner", cardDesigner)));
                foreach (var (path, expected, response) in answers)
                {
                    var body = await response.Content.ReadAsStringAsync();
                    // The failure message carries the path, status code and body.
                    Assert.True(response.StatusCode == HttpStatusCode.OK && body.Contains(expected), $"{path}: {(int)response.StatusCode} {body}");
                }

                await client.PostAsync("Dashboard/MarkOutageResolved", new FormUrlEncodedContent(new Dictionary<string, string> { { "queueID", queue.QueueId.ToString() }, { "outageID", outageId.ToString() } }));
                // The resolved outage must leave the active list yet remain as the queue's one
                // outage.
                Assert.Empty(OutageData.Instance.GetActiveOutagesInQueue(queue.QueueId));
                Assert.Single(OutageData.Instance.GetOutagesForQueue(queue.QueueId));
            }
        }
    }
}
