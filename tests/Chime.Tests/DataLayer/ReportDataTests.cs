using System;
using System.Collections.Generic;
using DataLayer;
using Xunit;

namespace Chime.Tests.DataLayer
{
    [Collection("Settings")]
    public class ReportDataTests
    {
        [Fact]
        public void AReportCountsTheQueuesSessionsByAgent()
        {
            var queue = new TestQueue();
            var start = DateTime.UtcNow.AddMinutes(-1);
            queue.LogAnsweredSession("Printer jam", "Open tray 2");
            queue.LogAnsweredSession("VPN drops", "Update the client");
            var queues = new List<int> { queue.QueueId };

            Assert.Equal(2, ReportData.Instance.GetInboundSessionStartTimes(queues, start, DateTime.UtcNow.AddMinutes(1)).Count);
            Assert.Contains(ReportData.Instance.GetAgentConnectedCounts(queues, start, DateTime.UtcNow.AddMinutes(1)), c => c.AgentFullName.StartsWith("agent") && c.Count == 2);
            Assert.Empty(ReportData.Instance.GetInboundSessionStartTimes(queues, start.AddDays(-2), start.AddDays(-1)));
        }
    }
}
