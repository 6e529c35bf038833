using System;
using System.Collections.Generic;
using Chime.Enums;

namespace DataLayer
{
    public static class SessionStateExtensions
    {
        /// <summary>
        /// Maps a raw seeker status to a session state; any value without a case below, including
        /// ones added to SeekerState later, becomes Invalid.
        /// </summary>
        public static SessionState DetermineSessionState(int seekerStatus, TimeSpan? connectedTime)
        {
            switch (seekerStatus)
            {
                case SeekerState.Closed:
                    return SessionState.Completed;
                // A waiting seeker that already has a connected time counts as Completed. This
                // guarded case must stay above the plain Waiting case, because the switch takes
                // the first label that matches.
                case SeekerState.Waiting when connectedTime != null:
                    return SessionState.Completed;
                case SeekerState.Waiting:
                    return SessionState.Waiting;
                case SeekerState.RolledOver:
                    return SessionState.RolledOver;
                case SeekerState.TimedOut:
                    return SessionState.TimedOut;
                case SeekerState.Aborted:
                    return SessionState.Aborted;
                case SeekerState.Assigned:
                    return SessionState.Active;
                case SeekerState.QueueFull:
                    return SessionState.QueueFull;
                case SeekerState.QueueUnavailable:
                    return SessionState.QueueUnavailable;
                case SeekerState.Interrupted:
                    return SessionState.Interrupted;
                default:
                    return SessionState.Invalid;
            }
        }

        /// <summary>
        /// Only the multi-word states get spaces; every other state prints its enum name, so
        /// QueueFull prints as "QueueFull".
        /// </summary>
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
