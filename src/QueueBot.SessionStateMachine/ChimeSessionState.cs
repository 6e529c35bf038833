using System;
using System.Reflection;
using System.Threading.Tasks;
using Chime.Enums;
using Chime.Utils;
using DataLayer.Eventing;
using log4net;
using QueueBot.Interfaces;

namespace QueueBot.SessionStateMachine
{
    /// <summary>
    /// One state of a chat session. The state machine enters it (EnterAsync) and passes it the seeker's and agents'
    /// messages and the end of the connection; the state moves the session on with NextState or ChangeState.
    /// </summary>
    public abstract class ChimeSessionState
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        protected ChimeSessionState(ISession session, ISessionStateMachine stateMachine, SessionState state)
        {
            Session = session ?? throw new ArgumentNullException(nameof(session));
            StateMachine = stateMachine ?? throw new ArgumentNullException(nameof(stateMachine));
            State = state;
        }

        public SessionState State { get; }

        /// <summary>
        /// Whether entering this state is reported as a session state change (to the server and the seeker's client).
        /// </summary>
        public virtual bool PostStateChange => true;

        /// <summary>
        /// Whether an agent can be connected with the seeker in this state.
        /// </summary>
        public virtual bool CanConnectSeekerWithExpert => false;

        protected ISession Session { get; }

        protected ISessionStateMachine StateMachine { get; }

        protected IIMQueue Queue => Session.IMQueue;

        protected ISeeker Seeker => Session.Seeker;

        protected IExpert Expert => Session.Expert;

        protected ISessionLogger Logger => Session.Logger;

        /// <summary>
        /// The queue's virtual agent that holds the session in this state, if any: the seeker's messages are passed on to it.
        /// </summary>
        protected virtual VirtualAgentType? VirtualAgent => null;

        public abstract Task EnterAsync(SessionState? previousState = null);

        /// <summary>
        /// Records a message of the chat in the session's journal and passes the seeker's on to the state's virtual agent.
        /// </summary>
        public virtual async Task ReceiveMessage(MessageReceivedEventArgs e)
        {
            if (e.SenderType == MessageSenderType.Seeker || e.SenderType == MessageSenderType.Guest)
            {
                Logger.LogSeekerMessage(e);
                if (VirtualAgent.HasValue)
                {
                    await Queue.ExtensionManager.BrokerMessageToPluginManager(Session.SessionID, Seeker.Email, e.Message, VirtualAgent.Value);
                }
            }
            else
            {
                Logger.LogExpertMessage(e);
            }
        }

        public virtual Task ConnectionTerminated(bool bySeeker)
        {
            Log.Debug($"Session {Session.SessionID}: connection ended (by seeker: {bySeeker}) in state {State}");
            return Task.CompletedTask;
        }

        public virtual Task NextState()
        {
            return StateMachine.Next(this);
        }

        protected Task ChangeState(SessionState newState)
        {
            return StateMachine.ChangeState(newState, this);
        }

        /// <summary>
        /// Shows this state to the seeker's client.
        /// </summary>
        protected void SendInitialState(SessionState? previousState)
        {
            var connection = Session.InboundConnection;
            connection?.SendStateChange(State, previousState ?? SessionState.Unknown).ContinueWith(
                t => Log.Error($"Session {Session.SessionID}: unable to send state {State}", t.Exception),
                TaskContinuationOptions.OnlyOnFaulted);
        }

        /// <summary>
        /// Stores the fields of a submitted card in the seeker data.
        /// </summary>
        protected void UpdateSeekerDataFromFormData(MessageReceivedEventArgs e)
        {
            if (e.HasFormData)
            {
                Session.UpdateSeekerData(e.FormData);
            }
        }

        public static PreviousSessionState MapToExtensionLibraryPreviousSessionState(SessionState state)
        {
            switch (state)
            {
                case SessionState.Bot:
                    return PreviousSessionState.Bot;
                case SessionState.InterviewStateEnum:
                    return PreviousSessionState.Interview;
                case SessionState.PostChatSurveyEnum:
                    return PreviousSessionState.PostChatSurvey;
                default:
                    var value = (int)state;
                    return value >= (int)PreviousSessionState.Waiting && value <= (int)PreviousSessionState.Deflected
                        ? (PreviousSessionState)value
                        : PreviousSessionState.PreWaiting;
            }
        }
    }
}
