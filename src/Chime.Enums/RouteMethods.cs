namespace Chime.Enums
{
    /// <summary>
    /// How a queue reaches its agents. Stored in Queue.RoutingStrategy together with
    /// the route-by-priority flag (see <see cref="RoutingUtils"/>).
    /// </summary>
    public enum RouteMethods
    {
        /// <summary>Agents are prompted one by one in chats of their own.</summary>
        AdHoc = 0,

        /// <summary>Chats are offered in the queue's Teams channel.</summary>
        TeamsChannel = 1
    }
}
