/*
 * Handles a seeker leaving while queued. On entry it stops the wait and connected clocks, sends
 * the EndQueueChat text and disconnects with false. Whatever fails, it then logs the Disconnected
 * state and advances.
 */
using Chime.Enums;
using QueueBot.Base;
using DataLayer;
using log4net;
using System.Reflection;
using System.Threading.Tasks;

namespace QueueBot.SessionStateMachine.States
{
    /// <summary>
    /// This state handles what happens when a Seeker hangs up or declines while queued.
    /// Connected to the event queue.
    /// </summary>
    public class DisconnectedSessionState : ChimeSessionState
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public DisconnectedSessionState(QueueBot.Interfaces.ISession session, ISessionStateMachine sessionStateMachine)
            : base(session, sessionStateMachine, SessionState.Disconnected)
        {
        }

        public override async Task EnterAsync(SessionState? previousState = null)
        {
            // An exception in any step is logged and swallowed, so the remaining steps in this
            // block are skipped.
            try
            {
                Session.WaitTime.Stop();
                Session.ConnectedTime.Stop();
                await Session.SendTextResourceToSeeker(TextResourceTypes.EndQueueChat, new SystemVariables2(Session));
                await Session.Disconnect(false);
            }
            catch (System.Exception ex)
            {
                Log.Error("Exception in " + ex.TargetSite.Name, ex);
            }
            finally
            {
                // Because these run in finally, the state is logged and NextState is called even
                // when sending or disconnecting threw.
                Logger.LogSessionState(SessionState.Disconnected);
                await NextState();
            }
        }
    }
}
