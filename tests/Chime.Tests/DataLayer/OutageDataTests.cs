using DataLayer;
using DataLayer.DTOs.Outage;
using Xunit;

namespace Chime.Tests.DataLayer
{
    [Collection("Settings")]
    public class OutageDataTests
    {
        [Fact]
        public void AnOutageIsCreatedAndResolved()
        {
            var queue = new TestQueue();
            OutageData.Instance.CreateOutage(new CreateOutageModel { queueID = queue.QueueId, title = "Mail is down", body = "We are on it" }, queue.CreatorUri);

            var active = Assert.Single(OutageData.Instance.GetActiveOutagesInQueue(queue.QueueId));
            OutageData.Instance.MarkResolved(new MarkOutageModel { queueID = queue.QueueId, outageID = active.OutageID });

            Assert.Empty(OutageData.Instance.GetActiveOutagesInQueue(queue.QueueId));
            Assert.Single(OutageData.Instance.GetOutagesForQueue(queue.QueueId));
        }
    }
}
