using System.Threading.Tasks;
using Chime.Enums;
using QueueBot.Interfaces;

namespace QueueBot.SessionStateMachine.States
{
    /// <summary>
    /// Before waiting for an agent, the seeker is offered to the queue's pre-conversation virtual agent (SeekerStatus -2),
    /// which gets the seeker's messages and answers them until it lets the session go on to wait for an agent or ends it
    /// (ExtensionManager.ChangeState); one that declines lets it go on at once.
    /// </summary>
    public class VirtualAgentWaitingState : ChimeSessionState
    {
        public VirtualAgentWaitingState(ISession session, ISessionStateMachine stateMachine)
            : base(session, stateMachine, SessionState.VirtualAgentWaiting)
        {
        }

        protected override VirtualAgentType? VirtualAgent => VirtualAgentType.PreConversation;

        public override Task EnterAsync(SessionState? previousState = null)
        {
            Logger.LogSessionState(SessionState.VirtualAgentWaiting);
            return Queue.ExtensionManager.BrokerIncomingSeekerToPluginManager(Session, VirtualAgentType.PreConversation, Session.GetPreviousSessionState());
        }

        public override async Task ConnectionTerminated(bool bySeeker)
        {
            await Queue.ExtensionManager.SeekerDisconnected(Session.SessionID, VirtualAgentType.PreConversation);
            await ChangeState(SessionState.Dropped);
        }
    }
}
