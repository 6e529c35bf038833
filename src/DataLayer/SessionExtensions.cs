/*
 * Stops a session's seeker status from moving to Connected once it holds one of the listed end
 * states, logging a warning with a stack trace instead; any other change is stored directly.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using Chime.Enums;
using SessionState = Chime.Enums.SessionState;
using DataLayer.Data;
using log4net;

namespace DataLayer
{
    public static class SessionExtensions
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Integer values of the end states, compared against SeekerStatus as plain ints.
        /// </summary>
        private static readonly int[] TerminalStates = { (int)SessionState.Dropped, (int)SessionState.Disconnected, (int)SessionState.Deflected, (int)SessionState.QueueUnavailable, (int)SessionState.TimedOut, (int)SessionState.Completed, (int)SessionState.RolledOver };
        public static void SetState(this Session session, int seekerState)
        {
            // Only a move to Connected is checked, so Completed to Dropped is still stored.
            if (seekerState == (int)SessionState.Connected)
            {
                int currentState = session.SeekerStatus;
                if (TerminalStates.Contains(currentState))
                {
                    Log.Warn(
                        $"Session {session.SessionID}: attempting to change state from {currentState}({(SessionState)currentState}) " +
                        $"to {seekerState}({(SessionState)seekerState}), which is not allowed.\r\n" +
                        new StackTrace());
                    // Callers get no error; SeekerStatus stays unchanged and only the log shows
                    // the refusal.
                    return;
                }
            }
            session.SeekerStatus = seekerState;
        }
    }
}
