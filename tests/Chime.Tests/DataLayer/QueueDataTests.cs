using DataLayer;
using Xunit;

namespace Chime.Tests.DataLayer
{
    [Collection("Settings")]
    public class QueueDataTests
    {
        [Fact]
        public void AQueueIsCreatedWithItsExpertsAndItsDefinitionReadBack()
        {
            var queue = new TestQueue();

            var definition = EngineData.Instance.GetQueueDefinition(queue.QueueId);

            Assert.StartsWith("Help desk", definition.Name);
            Assert.Equal(2, definition.QueueExperts.Count);
            Assert.Contains(definition.QueueExperts, e => e.ID == queue.AgentId && e.Uri == queue.AgentUri);
        }
    }
}
