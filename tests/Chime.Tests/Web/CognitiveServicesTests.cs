/*
 * Checks three admin routes on a signed-in in-process server: validation of the Text Analytics
 * key, the queue's QnA answer over two knowledge bases joined to one queue, and the test email.
 * The knowledge bases point at the qnamaker path under the configured Text Analytics endpoint. The
 * email goes to a local SmtpSink, whose messages are inspected after the server is disposed.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Chime.Settings;
using Chime.Tests.Bots;
using Chime.Tests.DataLayer;
using Chime.Tests.HealthMonitor;
using DataLayer;
using DataLayer.DTOs;
using Microsoft.Owin.Hosting;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Chime.Tests.Web
{
    /// <summary>
    /// The admin's checks of the outside services, with the Microsoft cloud stand-in running (Text Analytics and
    /// QnA Maker at the addresses of settings.xml and directory.json) and a mail sink.
    /// </summary>
    [Collection("Settings")]
    public class CognitiveServicesTests
    {
        [Fact]
        public async Task TextAnalyticsKeyIsCheckedTheQueuesKnowledgeBasesAnswerBestFirstAndTestMailArrives()
        {
            var queue = new TestQueue();
            // Creates a knowledge base under a unique name and finds its database id by that name.
            // It then joins the base to the test queue and returns the id.
            int JoinKnowledgeBase(string knowledgeBaseId, string endpointKey)
            {
                var name = "FAQ " + Guid.NewGuid().ToString("N");
                AdminData.Instance.CreateKnowledgeBase(new global::DataLayer.Data.QnAKnowledgeBase { KnowledgeBaseName = name, KnowledgeBaseId = knowledgeBaseId, HostUrl = ChimeSettings.TextAnalytics.TextAnalyticsEndpoint + "qnamaker", EndpointKey = endpointKey, DisplayName = name });
                var id = AdminData.Instance.GetQnAKnowledgeBases().Single(kb => kb.KnowledgeBaseName == name).Id;
                AdminData.Instance.CreateQueueKnowledgeBaseJoin(new QueueKnowledgebaseJoinsInfo { QueueId = queue.QueueId, KnowledgeBaseId = id });
                return id;
            }

            // The ids and endpoint keys are passed as given. The help desk base is joined first
            // and the printers base second.
            var helpDesk = JoinKnowledgeBase("3f8a2c1d-6b4e-4d9a-8e7f-1a2b3c4d5e6f", "e1d2c3b4-a596-4877-8695-a4b3c2d1e0f9");
            var printers = JoinKnowledgeBase("4a9b3d2e-7c5f-4e0b-9f80-2b3c4d5e6f70", "f2e3d4c5-b6a7-4988-97a6-b5c4d3e2f1a0");
            var sink = new SmtpSink();
            var url = "http://127.0.0.1:18086/Chime/";
            using (SignedInStartup.Start(url, queue))
            using (var client = new HttpClient { BaseAddress = new Uri(url) })
            {
                // Returns the response body whatever the status, so the asserts check the success
                // flag in the JSON.
                Func<string, object, Task<string>> post = async (path, body) => await (await client.PostAsync(path, TeamsBotTests.Json(body))).Content.ReadAsStringAsync();
                var endpoint = ChimeSettings.TextAnalytics.TextAnalyticsEndpoint;
                Assert.Contains("\"success\":true", await post("Admin/Settings/TextAnalytics/Validate", new { EndpointUrl = endpoint, SubscriptionKey = ChimeSettings.TextAnalytics.TextAnalyticsSubscriptionKey }));
                Assert.Contains("\"success\":false", await post("Admin/Settings/TextAnalytics/Validate", new { EndpointUrl = endpoint, SubscriptionKey = "wrong-key" }));

                // each knowledge base's best answer, the better one (of the base joined last) first
                var answers = JArray.Parse(await post($"Queue/{queue.QueueId}/QnAResponse", new { Question = "Paper is stuck in my printer" }));
                // The printers base, joined last, must answer first because its answer scores
                // higher.
                Assert.Equal(new[] { printers, helpDesk }, answers.Select(a => (int)a["KnowledgeBaseId"]));
                Assert.StartsWith("Open the front cover", (string)answers[0]["Answer"]);

                Assert.Contains("\"success\":true", await post("Admin/TestEmail", new { recp = "ada.admin@chimelocal.onmicrosoft.com", host = "127.0.0.1", port = sink.Port, username = "chime", pw = "chime", Sender = "chime@chimelocal.onmicrosoft.com" }));
            }
            // Exactly one mail must reach the sink, and it must carry the test subject.
            Assert.Contains("Subject: Chime Test Email", Assert.Single(sink.Messages));
        }
    }
}
