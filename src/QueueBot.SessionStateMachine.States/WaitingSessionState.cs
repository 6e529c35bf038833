using System;
using System.Threading.Tasks;
using Chime.Enums;
using DataLayer.Eventing;
using QueueBot.Base;
using QueueBot.Interfaces;

namespace QueueBot.SessionStateMachine.States
{
    /// <summary>
    /// The seeker waits for an agent: the session is handed to the queue's router, which offers it to the agents
    /// until one is connected (Connected), the seeker leaves (Dropped) or the wait ends (TimedOut, QueueUnavailable).
    /// </summary>
    public class WaitingSessionState : ChimeSessionState
    {
        public WaitingSessionState(ISession session, ISessionStateMachine stateMachine)
            : base(session, stateMachine, SessionState.Waiting)
        {
        }

        public override bool CanConnectSeekerWithExpert => true;

        public override async Task EnterAsync(SessionState? previousState = null)
        {
            if (!Queue.Online && !Queue.Routing.AlwaysOn)
            {
                await ChangeState(SessionState.QueueUnavailable);
                return;
            }

            Session.StartedRoutingAt = DateTime.UtcNow;
            Logger.LogSessionState(SessionState.Waiting);
            await Session.SendTextResourceToSeeker(TextResourceTypes.SearchingForExpert, new SystemVariables2(Session));
            Session.WaitingMessageTimer.Start();
            await Queue.Router.Enqueue(Session);
        }

        public override async Task ReceiveMessage(MessageReceivedEventArgs e)
        {
            await base.ReceiveMessage(e);
            if (e.SenderType == MessageSenderType.Seeker && !string.IsNullOrWhiteSpace(e.Message))
            {
                Logger.LogAppendSeekerQuestion(e.Message);
            }
        }

        public override Task ConnectionTerminated(bool bySeeker)
        {
            Session.WaitingMessageTimer.Stop();
            return ChangeState(SessionState.Dropped);
        }
    }
}
