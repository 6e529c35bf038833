namespace Chime.Enums
{
    /// <summary>
    /// Packs and unpacks the routing strategy stored in Queue.RoutingStrategy:
    /// the <see cref="RouteMethods"/> value, plus a flag bit when agents are taken by priority.
    /// </summary>
    public static class RoutingUtils
    {
        private const int RouteByPriorityFlag = 0x100;

        public static RouteMethods ParseRoutingParameters(int routeMethod, bool routeByPriority)
        {
            int strategy = routeMethod & ~RouteByPriorityFlag;
            if (routeByPriority)
            {
                strategy |= RouteByPriorityFlag;
            }

            return (RouteMethods)strategy;
        }

        public static RoutingParameters ExtractRoutingParameters(this int routingStrategy)
        {
            return new RoutingParameters
            {
                RouteMethod = routingStrategy & ~RouteByPriorityFlag,
                RouteByPriority = (routingStrategy & RouteByPriorityFlag) != 0
            };
        }
    }
}
