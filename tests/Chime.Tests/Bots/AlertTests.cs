using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Chime.Enums;
using Chime.IPC;
using Chime.Settings;
using Chime.Tests.DataLayer;
using Chime.Tests.HealthMonitor;
using Chime.Tests.QueueHost;
using Chime.Tests.Web;
using Chime.Utils;
using DataLayer;
using DataLayer.DTOs.Alert;
using DataLayer.Eventing;
using Newtonsoft.Json.Linq;
using QueueBot.Base;
using QueueBot.Core;
using QueueBot.Interfaces;
using Xunit;

namespace Chime.Tests.Bots
{
    [Collection("Settings")]
    public class AlertTests
    {
        private const string Url = "http://127.0.0.1:18171/Chime/";

        /// <summary>
        /// The alert route refuses a queue whose licence does not allow alerts (every key here, as none can be
        /// verified). Behind that check, the alert posted as the route posts it is delivered by the queue's alert
        /// manager (the one a licence with alerting gets, handed to the started queue by the test) to Chime for the
        /// agent, who acknowledges it at the address delivered; an expired alert is mailed by the expiry timer's handler.
        /// </summary>
        [Fact]
        public async Task AnAlertReachesTheAgentWhoAcknowledgesItAndAnExpiredOneIsMailed()
        {
            var test = new TestQueue(withBot: true);
            IpcSender.SendMessage = m => { };
            ExpertPool.Instance.UpdatePool();
            var mails = new SmtpSink();
            (ChimeSettings.Smtp.SmtpServer, ChimeSettings.Smtp.SmtpPort) = ("127.0.0.1", mails.Port);
            var queue = QueueFactory.Create(test.QueueId);
            queue.GetType().GetField("_licenseKey", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(queue, new LicenseKey { NumberExpertsProvisioned = 5, AlertingEnabled = true, MaxAlertRecipients = 10, ExpirationDate = DateTime.UtcNow.AddDays(30) });
            var alerts = new AlertManager(queue);
            queue.GetType().GetProperty("AlertManager").SetValue(queue, alerts);
            var delivered = new ConcurrentQueue<HubAlertModel>();
            EventQueue.Instance.RegisterCallback<HubAlertModel>(delivered.Enqueue);
            EnhancedAlertModel Alert(string title, string recipient, DateTime expires) => new EnhancedAlertModel
            {
                QueueId = test.QueueId, Contents = new List<AlertContentModel> { new AlertContentModel(title, "Leave by the east stairs") },
                Recipients = new List<AlertRecips> { new AlertRecips { Value = recipient } }, ExpirationDate = expires, SendEmailOnExpiration = true,
                Settings = new EnhancedAlertSettings { alertStyle = "Acknowledge" }
            };
            try
            {
                await queue.Start();
                queue.ExpertList.AllExperts.First(e => e.Uri == test.AgentUri).ChangePresence(test.QueueId, PresenceAvailability.Available);
                using (SignedInStartup.Start(Url, test))
                using (var chime = new HttpClient { BaseAddress = new Uri(Url) })
                {
                    var refused = await chime.PostAsync("Alerts/SendAlert", TeamsBotTests.Json(Alert("Fire drill", test.AgentUri, DateTime.UtcNow.AddHours(1))));
                    Assert.Contains("licence does not allow alerts", await refused.Content.ReadAsStringAsync());

                    AlertData.Instance.PostAlert(Alert("Fire drill", test.AgentUri, DateTime.UtcNow.AddHours(1)), test.CreatorUri);
                    await QueueFlowTests.Until(() => delivered.Any(a => a.Title == "Fire drill"));
                    var alert = delivered.Single(a => a.Title == "Fire drill");
                    Assert.Equal(test.AgentUri.Substring(4), alert.Recipient);
                    var page = await chime.GetStringAsync(alert.ViewUrl.AbsolutePath.Substring("/Chime/".Length));
                    await chime.PostAsync(Regex.Match(page, "<form method=\"post\" action=\"([^\"]+)\"").Groups[1].Value, null);
                }

                var alertId = AlertData.Instance.GetAlerts(test.QueueId, 0, 10).Item2.Single().AlertID;
                Assert.Equal((int)AlertResponseOptions.Acknowledged, AlertData.Instance.GetAlertDeliveryStats(alertId).DeliveryRecords.Single().OptionSelected);

                AlertData.Instance.PostAlert(Alert("Network down", "sip:sam.agent@chimelocal.onmicrosoft.com", DateTime.UtcNow.AddSeconds(-1)), test.CreatorUri);
                typeof(AlertManagerBase).GetMethod("SendExpiredAlerts", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(alerts, new object[] { null });
                await QueueFlowTests.Until(() => !mails.Messages.IsEmpty);
                var mail = Assert.Single(mails.Messages);
                Assert.Contains("sam.agent@chimelocal.onmicrosoft.com", mail);
                Assert.Contains("Network down", mail);
            }
            finally
            {
                await queue.Stop();
                DatabaseFixture.PointAtTestDatabase();
            }
        }
    }
}
