using System;
using System.Collections.Generic;
using Chime.Enums;

namespace DataLayer
{
    public static class SessionStateExtensions
    {
        public static SessionState DetermineSessionState(int seekerStatus, TimeSpan? connectedTime)
        {
            switch (seekerStatus)
            {
                case (int) SeekerState.Closed:
                    return SessionState.Completed;
                case (int) SeekerState.Waiting when connectedTime != null:
                    return SessionState.Completed;
                case (int) SeekerState.Waiting:
                    return SessionState.Waiting;
                case (int) SeekerState.RolledOver:
                    return SessionState.RolledOver;
                case (int) SeekerState.TimedOut:
                    return SessionState.TimedOut;
                case (int) SeekerState.Aborted:
                    return SessionState.Aborted;
                case (int) SeekerState.Assigned:
                    return SessionState.Active;
                case (int) SeekerState.QueueFull:
                    return SessionState.QueueFull;
                case (int) SeekerState.QueueUnavailable:
                    return SessionState.QueueUnavailable;
                case (int) SeekerState.Interrupted:
                    return SessionState.Interrupted;
                default:
                    return SessionState.Invalid;
            }
        }

        public static string PrettyPrint(this SessionState s)
        {
            switch (s)
            {
                case SessionState.TimedOut:
                    return "Timed Out";
                case SessionState.RolledOver:
                    return "Rolled Over";
                case SessionState.QueueUnavailable:
                    return "Queue Unavailable";
                default:
                    return s.ToString();
            }
        }
    }
}
