using System.Linq;
using DataLayer;
using Xunit;

namespace Chime.Tests.DataLayer
{
    [Collection("Settings")]
    public class SessionLoggingDataTests
    {
        [Fact]
        public void ASessionIsLoggedWithItsMessagesAndItsDetailsReadBack()
        {
            var queue = new TestQueue();
            var guid = queue.LogAnsweredSession("My laptop won't boot", "Hold the power button for ten seconds");

            var details = DashboardData.Instance.GetSessionDetails(guid);

            Assert.Equal(queue.QueueId, details.QueueID);
            Assert.Equal("Grace Guest", details.SeekerDN);
            Assert.StartsWith("agent", details.ExpertFullName);
            Assert.Equal(new[] { "My laptop won't boot", "Hold the power button for ten seconds" }, details.ChatMessages.Select(m => m.Message));
            Assert.Equal(new[] { true, false }, details.ChatMessages.Select(m => m.SentBySeeker));
            Assert.Equal(System.TimeSpan.FromSeconds(20), details.WaitTime);
            Assert.NotEqual(default(System.DateTime), details.SessionEndTime);
        }
    }
}
