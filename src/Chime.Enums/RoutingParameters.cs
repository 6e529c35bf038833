namespace Chime.Enums
{
    /// <summary>
    /// The parts of a queue's routing strategy: the route method and whether agents are taken by priority.
    /// </summary>
    public class RoutingParameters
    {
        public int RouteMethod { get; set; }

        public bool RouteByPriority { get; set; }
    }
}
