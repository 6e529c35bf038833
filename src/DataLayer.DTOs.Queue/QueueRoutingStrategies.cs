using Chime.Enums;

namespace DataLayer.DTOs.Queue
{
    /// <summary>
    /// Routing strategies a new queue starts with (Queue.RoutingStrategy, see <see cref="RoutingUtils"/>).
    /// </summary>
    public enum QueueRoutingStrategies
    {
        /// <summary>
        /// Values are taken from RouteMethods so they can be cast straight into
        /// Queue.RoutingStrategy.
        /// </summary>
        Most_Idle = RouteMethods.AdHoc
    }
}
