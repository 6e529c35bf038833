/*
 * Keeps one restart state per alias URI (none, scheduled for restart, or starting) in a concurrent
 * dictionary, so the dispatcher manager can tell whether a sign-in is under way; entries are
 * overwritten rather than removed, and an unknown URI reads as neither starting nor scheduled.
 */
using Chime.Enums;
using System.Collections.Concurrent;

namespace QueueBot.Base
{
    public class AliasRestartManager
    {
        ConcurrentDictionary<SipUri, RestartState> StartingEndpoints { get; } = new ConcurrentDictionary<SipUri, RestartState>();
        public void UnregisterStartAttempt(SipUri uri)
        {
            StartingEndpoints[uri] = RestartState.None;
        }

        public void RegisterStartAttempt(SipUri uri)
        {
            // A second start attempt for a URI already in Starting throws, so one sign-in runs per
            // alias until UnregisterStartAttempt resets it to None.
            if (IsStarting(uri))
                throw new System.InvalidOperationException("Already trying to sign in this alias dispatcher");

            StartingEndpoints[uri] = RestartState.Starting;
        }

        public bool IsStarting(SipUri uri)
        {
            if (StartingEndpoints.TryGetValue(uri, out var value))
            {
                return value == RestartState.Starting;
            }

            return false;
        }

        public bool IsScheduledForStart(SipUri uri)
        {
            if (StartingEndpoints.TryGetValue(uri, out var value))
            {
                return value == RestartState.ScheduledForRestart;
            }

            return false;
        }

        public void ScheduleRestart(SipUri uri)
        {
            // A start already in progress is left as Starting rather than being demoted to
            // ScheduledForRestart.
            if (IsStarting(uri))
                return;

            StartingEndpoints[uri] = RestartState.ScheduledForRestart;
        }

        private enum RestartState
        {
            None,
            ScheduledForRestart,
            Starting,
        }
    }
}
