using Chime.Enums;
using System;
using System.Collections.Generic;

namespace Chime.IPC
{
    public class QueueRoutingArgs : EventArgs
    {
        public int? ExpertAcceptSeconds { get; set; }
        public int? SeekerTimeoutSeconds { get; set; }
        public int? RolloverQueueId { get; set; }
        public int RouteMethod { get; set; }
        public bool RouteByPriority { get; set; }
        public int? WaitMessageInterval { get; set; }
        public Dictionary<int, string> RoutingTags { get; set; }
        public bool FifoRouting { get; set; }
        public RoutingOptions RoutingOptions { get; set; }

        public QueueRoutingArgs(int? expertAcceptSeconds, int? seekerTimeoutSeconds,
            int? rolloverQueueId, int routeMethod, bool routeByPriority, int? waitMessageInterval,
            Dictionary<int, string> routingTags, bool fifoRouting, RoutingOptions options)
        {
            this.ExpertAcceptSeconds = expertAcceptSeconds;
            this.SeekerTimeoutSeconds = seekerTimeoutSeconds;
            this.RolloverQueueId = rolloverQueueId;
            this.RouteMethod = routeMethod;
            this.RouteByPriority = routeByPriority;
            this.WaitMessageInterval = waitMessageInterval;
            this.RoutingTags = routingTags;
            this.FifoRouting = fifoRouting;
            this.RoutingOptions = options;
        }
    }
}
