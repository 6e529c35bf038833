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
        private static readonly int[] TerminalStates = { 1, 5, 7, 6, 2, 4, 3 };
        public static void SetState(this Session session, int seekerState)
        {
            if (seekerState == 0)
            {
                int currentState = session.SeekerStatus;
                if (TerminalStates.Contains(currentState))
                {
                    Log.Warn(
                        $"Session {session.SessionID}: attempting to change state from {currentState}({(SessionState)currentState}) " +
                        $"to {seekerState}({(SessionState)seekerState}), which is not allowed.\r\n" +
                        new StackTrace());
                    return;
                }
            }
            session.SeekerStatus = seekerState;
        }
    }
}
