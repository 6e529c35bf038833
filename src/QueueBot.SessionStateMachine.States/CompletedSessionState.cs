/*
 * Closes out a session in the Complete state. On entry it stops the connected-time clock, logs the
 * state and disconnects with true. It then sends the queue's Success text to the seeker, but only
 * if the queue defines one, and advances via NextState.
 */
using Chime.Enums;
using DataLayer;
using log4net;
using QueueBot.Base;
using System.Reflection;
using System.Threading.Tasks;

namespace QueueBot.SessionStateMachine.States
{
    public class CompletedSessionState : ChimeSessionState
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public CompletedSessionState(QueueBot.Interfaces.ISession session, ISessionStateMachine sessionStateMachine)
            : base(session, sessionStateMachine, SessionState.Complete)
        {
        }

        public override async Task EnterAsync(SessionState? previousState = null)
        {
            try
            {
                // A failure stopping the clock is only logged, so the state log, disconnect,
                // message and advance below still run.
                Session.ConnectedTime.Stop();
            }
            catch (System.Exception ex)
            {
                Log.Error("Exception in " + ex.TargetSite.Name, ex);
            }

            Logger.LogSessionState(SessionState.Complete);
            await Session.Disconnect(true);
            if (Queue.QueueTextResourceTemplater.HasTextResource(TextResourceTypes.Success))
            {
                var sysVars = new SystemVariables2(Session);
                await Session.SendTextResourceToSeeker(TextResourceTypes.Success, sysVars);
            }
            await NextState();
        }
    }
}
