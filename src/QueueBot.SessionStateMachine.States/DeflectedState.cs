/*
 * Ends a session that a bot resolved without an agent. On entry it stops the wait-time clock, logs
 * CompletedDeflected, disconnects with true and advances via NextState.
 */
using Chime.Enums;
using DataLayer;
using log4net;
using System.Reflection;
using System.Threading.Tasks;

namespace QueueBot.SessionStateMachine.States
{
    /// <summary>
    /// This state handles Sessions that were resolved
    /// by a bot without an agent.
    /// </summary>
    public class DeflectedState : ChimeSessionState
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public DeflectedState(QueueBot.Interfaces.ISession session, ISessionStateMachine sessionStateMachine) : base(session, sessionStateMachine, SessionState.CompletedDeflected)
        {
        }

        public override async Task EnterAsync(SessionState? previousState = null)
        {  
            // Only WaitTime is stopped here; ConnectedTime is left as it is.
            Session.WaitTime.Stop();
            Logger.LogSessionState(SessionState.CompletedDeflected);
            await Session.Disconnect(true);
            await NextState();
        }
    }
}
