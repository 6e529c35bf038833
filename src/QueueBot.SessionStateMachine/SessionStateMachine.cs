/*
 * Holds a session's current state object and replaces it on request. Outside callers use
 * ChangeState with a sync flag, while states use ChangeState with themselves as requester or Next,
 * which picks the follow-on state through NextAfter. Every path ends in Enter. Under a lock, Enter
 * drops requests from states that are no longer current and any change after Left, then builds and
 * installs the new state. Outside the lock it posts the change event, tells the seeker's client
 * and calls the new state's EnterAsync. The constructor sets the interview state as current
 * without entering it.
 */
using System;
using System.Reflection;
using System.Threading.Tasks;
using Chime.Enums;
using DataLayer.Eventing;
using log4net;
using QueueBot.Interfaces;
using QueueBot.SessionStateMachine.States;

namespace QueueBot.SessionStateMachine
{
    /// <summary>
    /// Drives a chat session through its states:
    /// Interview, Bot, VirtualAgentWaiting (with the queue's pre-conversation virtual agent), Waiting (routed to agents), Connected, Completed, PostChatSurvey, Left;
    /// or from the way out to Deflected, Dropped, Disconnected (killed), TimedOut or QueueUnavailable, then Left.
    /// </summary>
    public class SessionStateMachine : ISessionStateMachine
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private readonly ISession _session;
        private readonly object _sync = new object();
        /// <summary>
        /// Replaced by Enter on each accepted change, together with CurrentState, so it is the
        /// state that was current just before the latest change.
        /// </summary>
        private SessionState _previousState = SessionState.Unknown;

        public SessionStateMachine(ISession session, bool showRoutingTagMenu)
        {
            _session = session ?? throw new ArgumentNullException(nameof(session));
            ShowRoutingTagMenu = showRoutingTagMenu;
            CurrentState = new InterviewState(session, this);
        }

        public ChimeSessionState CurrentState { get; private set; }

        public bool ShowRoutingTagMenu { get; }

        public SessionState GetPreviousState()
        {
            return _previousState;
        }

        /// <summary>
        /// External change with no requester, so the stale-requester check is skipped. When sync is
        /// false the call returns at once and a failure while entering is only logged. When sync is
        /// true the exception reaches the caller.
        /// </summary>
        public async Task ChangeState(SessionState newState, bool sync = false)
        {
            var enter = Enter(newState, null);
            if (sync)
            {
                await enter;
            }
            else
            {
                _ = enter.ContinueWith(t => Log.Error($"Session {_session.SessionID}: Exception entering {newState}", t.Exception), TaskContinuationOptions.OnlyOnFaulted);
            }
        }

        public Task ChangeState(SessionState newState, ChimeSessionState requestingState)
        {
            return Enter(newState, requestingState ?? throw new ArgumentNullException(nameof(requestingState)));
        }

        public Task Next(ChimeSessionState requestingState)
        {
            // The target comes from the requester's own state. For example, Bot gives
            // TransitionToAgent, which CreateState turns into VirtualAgentWaitingState or
            // WaitingSessionState.
            return Enter(NextAfter(requestingState.State), requestingState);
        }

        private async Task Enter(SessionState newState, ChimeSessionState requestingState)
        {
            ChimeSessionState state;
            SessionState previous;
            lock (_sync)
            {
                // Compared by reference: a state object that has already been replaced cannot move
                // the session, and its request is dropped with only a debug log.
                if (requestingState != null && requestingState != CurrentState)
                {
                    Log.Debug($"Session {_session.SessionID}: {requestingState.State} is no longer the current state, ignoring its change to {newState}");
                    return;
                }

                // Left is final, so no request, external or not, moves the session out of it.
                if (CurrentState.State == SessionState.Left)
                {
                    Log.Warn($"Session {_session.SessionID}: session has ended, ignoring change to {newState}");
                    return;
                }

                previous = CurrentState.State;
                state = CreateState(newState);
                _previousState = previous;
                CurrentState = state;
            }

            // The lock is released here, so another change can be accepted before this state's
            // EnterAsync runs.
            Log.Info($"Session {_session.SessionID}: {previous} -> {state.State}");
            // States whose PostStateChange is false are entered without an event and without
            // notifying the client.
            if (state.PostStateChange)
            {
                EventQueue.Instance.PostEvent(_session.CreateStateChange(state.State, previous));
                var connection = _session.InboundConnection;
                if (connection != null)
                {
                    try
                    {
                        await connection.SendStateChange(state.State, previous);
                    }
                    catch (Exception ex)
                    {
                        // A failure to reach the client is logged and does not stop the state from
                        // being entered.
                        Log.Error($"Session {_session.SessionID}: unable to send state {state.State}", ex);
                    }
                }
            }

            // The new state gets the state it replaced, e.g. Waiting receives Bot or
            // VirtualAgentWaiting.
            await state.EnterAsync(previous);
        }

        private ChimeSessionState CreateState(SessionState state)
        {
            switch (state)
            {
                case SessionState.InterviewStateEnum:
                    return new InterviewState(_session, this);
                case SessionState.Bot:
                    return new BotState(_session, this);
                // This guarded case is tested before the plain TransitionToAgent case, so a queue
                // with a pre-conversation virtual agent waits with it first.
                case SessionState.TransitionToAgent when _session.IMQueue.ExtensionManager.HasVirtualAgentType(VirtualAgentType.PreConversation):
                    return new VirtualAgentWaitingState(_session, this);
                case SessionState.TransitionToAgent:
                case SessionState.Waiting:
                    return new WaitingSessionState(_session, this);
                case SessionState.Connected:
                    return new ConnectedSessionState(_session, this);
                case SessionState.Completed:
                    return new CompletedSessionState(_session, this);
                case SessionState.Deflected:
                    return new DeflectedState(_session, this);
                case SessionState.PostChatSurveyEnum:
                    return new PostChatSurveyState(_session, this);
                case SessionState.Dropped:
                    return new DroppedSessionState(_session, this);
                case SessionState.Disconnected:
                    return new DisconnectedSessionState(_session, this);
                case SessionState.TimedOut:
                case SessionState.QueueUnavailable:
                    // Both values share one class, which is given the state value to tell them
                    // apart.
                    return new UnansweredSessionState(_session, this, state);
                default:
                    // Any other value, including Left and Unknown, yields LeftSessionState.
                    return new LeftSessionState(_session, this);
            }
        }

        /// <summary>
        /// Interview leads to Bot, and Bot to TransitionToAgent. Connected leads to Completed, and
        /// both Completed and Deflected lead to the post-chat survey. Every other state, e.g.
        /// Waiting, PostChatSurvey or Dropped, leads to Left.
        /// </summary>
        private static SessionState NextAfter(SessionState state)
        {
            switch (state)
            {
                case SessionState.InterviewStateEnum:
                    return SessionState.Bot;
                case SessionState.Bot:
                    return SessionState.TransitionToAgent;
                case SessionState.Connected:
                    return SessionState.Completed;
                case SessionState.Completed:
                case SessionState.Deflected:
                    return SessionState.PostChatSurveyEnum;
                default:
                    return SessionState.Left;
            }
        }
    }
}
