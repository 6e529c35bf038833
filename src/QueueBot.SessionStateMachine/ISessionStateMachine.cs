/*
 * Declares what a session state machine offers callers: its current state and menu flag, switching
 * state, reading the previous state, and advancing.
 */
using Chime.Enums;
using System.Threading.Tasks;

namespace QueueBot.SessionStateMachine
{
    public interface ISessionStateMachine
    {
        ChimeSessionState CurrentState { get; }
        bool ShowRoutingTagMenu { get; }
        Task ChangeState(SessionState newState, bool sync = false);
        /// <summary>
        /// Overload that takes the caller's own state instead of the optional sync flag.
        /// </summary>
        Task ChangeState(SessionState newState, ChimeSessionState requestingState);
        SessionState GetPreviousState();
        Task Next(ChimeSessionState requestingState);
    }
}
