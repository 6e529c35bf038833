using QueueBot.Interfaces;

namespace QueueBot.VirtualAgents
{
    /// <summary>
    /// A session a virtual agent has accepted.
    /// </summary>
    public class VirtualAgentSession
    {
        /// <summary>
        /// Neither argument is checked, and the id is not looked up in the registry.
        /// </summary>
        public VirtualAgentSession(ISession session, int virtualAgentId)
        {
            Session = session;
            VirtualAgentId = virtualAgentId;
        }

        public ISession Session { get; }

        public int VirtualAgentId { get; }
    }
}
