using System.Threading.Tasks;
using Chime.Enums;
using Chime.IPC;
using DataLayer.Eventing;
using QueueBot.Base;
using QueueBot.Interfaces;

namespace QueueBot.SessionStateMachine.States
{
    /// <summary>
    /// No agent answered (TimedOut) or the queue went offline (QueueUnavailable): the seeker is rolled over to the
    /// queue's rollover queue when that one is available, or told and let go.
    /// </summary>
    public class UnansweredSessionState : ChimeSessionState
    {
        public UnansweredSessionState(ISession session, ISessionStateMachine stateMachine, SessionState state)
            : base(session, stateMachine, state)
        {
        }

        public override async Task EnterAsync(SessionState? previousState = null)
        {
            Session.WaitingMessageTimer.Stop();
            Session.WaitTime.Stop();
            var sysVars = new SystemVariables2(Session);
            var rolloverQueueId = Queue.RolloverQueueID.GetValueOrDefault(-1);
            if (rolloverQueueId > 0 && rolloverQueueId != Queue.ID && QueueAvailabilityMap.GetAvailability(rolloverQueueId))
            {
                Session.RolloverTo(rolloverQueueId);
                await Session.SendTextResourceToSeeker(TextResourceTypes.TransferChat, sysVars);
                Logger.LogSessionState(SessionState.RolledOver);

                // Ended rolled over, as the interview's and the bot's transfers end theirs, not Left: Chime would then
                // drop the conversation's record that the transfer has just pointed at the rollover queue.
                EventQueue.Instance.PostEvent(Session.CreateStateChange(SessionState.RolledOver, State));
                await new LeftSessionState(Session, StateMachine).EnterAsync(State);
                return;
            }
            else
            {
                await Session.SendTextResourceToSeeker(State == SessionState.TimedOut ? TextResourceTypes.NoExpertAvailable : TextResourceTypes.SystemOffline, sysVars);
                Logger.LogSessionState(State);
            }

            await Session.Disconnect(false);
            await NextState();
        }
    }
}
