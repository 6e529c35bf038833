using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Chime.Enums;
using Chime.Settings;
using Chime.Tests.DataLayer;
using Chime.Tests.HealthMonitor;
using Chime.Tests.QueueHost;
using Chime.Tests.Web;
using DataLayer;
using DataLayer.DTOs.Alert;
using Newtonsoft.Json.Linq;
using QueueBot.Base;
using Xunit;

namespace Chime.Tests.Bots
{
    /// <summary>
    /// xUnit runs tests of one collection one after another; these tests change static
    /// ChimeSettings (the SMTP server and port), so they share the collection and never run in
    /// parallel with each other.
    /// </summary>
    [Collection("Settings")]
    public class AlertTests
    {
        /// <summary>
        /// The alert route refuses a queue whose licence does not allow alerts (every key here, as none can be
        /// verified). Behind that check (the queue host run as LiveQueue runs it, with a licence object that allows
        /// alerts), an alert posted as the route posts it is delivered by the queue's alert manager through the pipe
        /// to Chime's alert hub, to the agent and to an expert who is not an agent of the queue; the agent reads it,
        /// Markdown rendered, and acknowledges it at the address delivered; an expired alert is mailed by the expiry
        /// timer's handler.
        /// </summary>
        [Fact]
        public async Task AnAlertReachesTheAgentWhoAcknowledgesItAndAnotherExpertAndAnExpiredOneIsMailed()
        {
            var live = new LiveQueue();
            var outsider = new TestQueue().AgentUri;
            // The SMTP settings are pointed at this sink's port, so mail sent by the queue host
            // lands in mails.Messages instead of leaving the machine.
            var mails = new SmtpSink();
            (ChimeSettings.Smtp.SmtpServer, ChimeSettings.Smtp.SmtpPort) = ("127.0.0.1", mails.Port);
            // Every alert asks for mail on expiry and uses the Acknowledge style; the Markdown
            // body is checked later, rendered as <strong>.
            EnhancedAlertModel Alert(string title, DateTime expires, params string[] recipients) => new EnhancedAlertModel
            {
                QueueId = live.Test.QueueId, Contents = new List<AlertContentModel> { new AlertContentModel(title, "Leave by the **east** stairs") },
                Recipients = recipients.Select(r => new AlertRecips { Value = r }).ToList(), ExpirationDate = expires, SendEmailOnExpiration = true,
                Settings = new EnhancedAlertSettings { alertStyle = "Acknowledge" }
            };
            try
            {
                await live.Start(alerting: true);
                // The route is tried first only to see its licence refusal; the alerts below are
                // posted through AlertData, behind that check.
                var refused = await live.Post("Alerts/SendAlert", Alert("Fire drill", DateTime.UtcNow.AddHours(1), live.Test.AgentUri));
                Assert.Contains("licence does not allow alerts", await refused.Content.ReadAsStringAsync());

                // the recipients' connections to Chime's alert hub (SignalR long polling); each reads its alert in turn
                async Task<Func<Task<JToken>>> Connect(string uri)
                {
                    // UserName is static and read on each request, so it is set again before every
                    // request made for a recipient. The other recipient's Connect changes it in
                    // between. Substring(4) drops the "sip:" prefix.
                    SignedInStartup.UserName = uri.Substring(4);
                    var query = "transport=longPolling&clientProtocol=1.5&connectionData=%5B%7B%22name%22%3A%22alerthub%22%7D%5D";
                    query += "&connectionToken=" + Uri.EscapeDataString((string)JObject.Parse(await live.Chime.GetStringAsync("signalr/negotiate?" + query))["ConnectionToken"]);
                    query += "&messageId=" + (string)JObject.Parse(await live.Chime.GetStringAsync("signalr/connect?" + query))["C"];
                    await live.Chime.GetStringAsync("signalr/start?" + query);
                    return async () =>
                    {
                        SignedInStartup.UserName = uri.Substring(4);
                        return JObject.Parse(await live.Chime.GetStringAsync("signalr/poll?" + query))["M"][0]["A"][0];
                    };
                }

                var agentReads = await Connect(live.Test.AgentUri);
                var outsiderReads = await Connect(outsider);
                // Posted only after both recipients finished the SignalR handshake, so neither
                // connection can miss the push.
                AlertData.Instance.PostAlert(Alert("Fire drill", DateTime.UtcNow.AddHours(1), live.Test.AgentUri, outsider), live.Test.CreatorUri);
                var outsiderRead = outsiderReads();
                // The 30 s delay bounds the wait, so a missing delivery fails with this message
                // instead of hanging the test.
                Assert.True(await Task.WhenAny(outsiderRead, Task.Delay(30000)) == outsiderRead, "the expert who is not an agent of the queue is not alerted");
                var shown = await outsiderRead;
                Assert.Equal(("Fire drill", outsider.Substring(4)), ((string)shown["Title"], (string)shown["Recipient"]));
                shown = await agentReads();
                // ViewUrl is absolute. With the "/Chime/" prefix cut off, the path becomes
                // relative to live.Chime's base address.
                var page = await live.Chime.GetStringAsync(new Uri((string)shown["ViewUrl"]).AbsolutePath.Substring("/Chime/".Length));
                Assert.Contains("Leave by the <strong>east</strong> stairs", page);
                // The acknowledge address is taken from the page's post form, so the test follows
                // the address that was delivered rather than building one.
                await live.Chime.PostAsync(Regex.Match(page, "<form method=\"post\" action=\"([^\"]+)\"").Groups[1].Value, null);

                // Single holds only if the refused post stored no alert and the one alert was
                // stored once.
                var alertId = AlertData.Instance.GetAlerts(live.Test.QueueId, 0, 10).Item2.Single().AlertID;
                var delivery = AlertData.Instance.GetAlertDeliveryStats(alertId).DeliveryRecords.Single(d => d.RecipientURI == live.Test.AgentUri);
                Assert.Equal((int)AlertResponseOptions.Acknowledged, delivery.OptionSelected);

                // Expiry one second in the past, so the alert is already expired when the handler
                // runs.
                AlertData.Instance.PostAlert(Alert("Network down", DateTime.UtcNow.AddSeconds(-1), "sip:sam.agent@chimelocal.onmicrosoft.com"), live.Test.CreatorUri);
                // The private timer handler is called by reflection with a null state, so the test
                // need not wait for the timer. A renamed method breaks this at run time, not at
                // compile time.
                typeof(AlertManagerBase).GetMethod("SendExpiredAlerts", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(live.Queue.AlertManager, new object[] { null });
                // The mail is sent asynchronously, so the test waits for the sink to receive it.
                await QueueFlowTests.Until(() => !mails.Messages.IsEmpty);
                var mail = Assert.Single(mails.Messages);
                Assert.Contains("sam.agent@chimelocal.onmicrosoft.com", mail);
                Assert.Contains("Network down", mail);
            }
            finally
            {
                // This runs even after a failed assertion, so the next test of the collection
                // starts without this host and with the data layer on the test database.
                await live.Stop();
                DatabaseFixture.PointAtTestDatabase();
            }
        }
    }
}
