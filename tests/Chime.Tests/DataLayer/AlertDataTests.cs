using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;
using DataLayer.DTOs.Alert;
using Xunit;

namespace Chime.Tests.DataLayer
{
    [Collection("Settings")]
    public class AlertDataTests
    {
        [Fact]
        public void AnAlertIsPostedWithADeliveryForEachRecipient()
        {
            var queue = new TestQueue();
            var recipients = new[] { "sip:ana@chime.test", "sip:ben@chime.test", "sip:cleo@chime.test" };
            AlertData.Instance.PostAlert(new EnhancedAlertModel
            {
                QueueId = queue.QueueId,
                Contents = new List<AlertContentModel> { new AlertContentModel("Network maintenance", "Tonight at 10pm") { LanguageID = 1 } },
                Recipients = recipients.Select(r => new AlertRecips { Value = r }).ToList(),
                ExpirationDate = DateTime.UtcNow.AddHours(4)
            }, queue.CreatorUri);

            var alert = Assert.Single(AlertData.Instance.GetAlerts(queue.QueueId, 0, 10).Item2);
            Assert.Equal("Network maintenance", alert.Title);
            var deliveries = AlertData.Instance.GetAlertDeliveryStats(alert.AlertID).DeliveryRecords;
            Assert.Equal(recipients, deliveries.Select(d => d.RecipientURI).OrderBy(u => u));
            Assert.All(deliveries, d => Assert.Null(d.DeliveryTime));
        }
    }
}
