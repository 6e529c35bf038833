using System.Threading.Tasks;
using Chime.Enums;
using Chime.Settings;
using DataLayer;
using QueueBot.Interfaces;

namespace QueueBot.SessionStateMachine.States
{
    /// <summary>
    /// The session is over: the seeker's conversation is closed if a state left it open, and the session's end is recorded.
    /// </summary>
    public class LeftSessionState : ChimeSessionState
    {
        public LeftSessionState(ISession session, ISessionStateMachine stateMachine)
            : base(session, stateMachine, SessionState.Left)
        {
        }

        public override async Task EnterAsync(SessionState? previousState = null)
        {
            Session.WaitingMessageTimer.Stop();
            if (Session.InboundConnection != null)
            {
                await Session.Disconnect(false);
            }

            SessionLoggingData.Instance.LogSessionEnd(Session.SessionID);
            SessionLoggingData.Instance.ClearQuestion(ChimeSettings.DB.ClearQuestionAtEnd, Session.SessionID, Seeker);
        }

        public override Task NextState()
        {
            return Task.CompletedTask;
        }
    }
}
