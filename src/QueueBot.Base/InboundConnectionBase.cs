/*
 * Base for a session's inbound chat connection: it holds the session and its GUID, exposes the
 * queue, seeker and expert through the session, and raises events for incoming seeker messages,
 * termination and experts joining or leaving. Derived classes implement establishing, sending and
 * disconnecting, and call the protected On... methods to raise events. Termination, expert-left
 * and message-received handlers run on pool threads, so the raising thread does not wait for them,
 * while ExpertJoined handlers run synchronously on the caller.
 */
using Chime.Enums;
using Chime.Utils;
using DataLayer;
using DataLayer.DTOs;
using DataLayer.Eventing;
using log4net;
using QueueBot.Interfaces;
using System;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace QueueBot.Base
{
    public abstract class InboundConnectionBase : IInboundConnection
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod()?.DeclaringType);

        public event EventHandler<MessageReceivedEventArgs> MessageReceived;
        public abstract Task SendStateChange(SessionState currentState, SessionState previousState);
        public event EventHandler<ConnectionTerminatedEventArgs> ConnectionTerminated;

        protected void OnConnectionTerminated(bool seekerInitiated)
        {
            // The delegate is copied before the null check, so a handler unsubscribed between the
            // check and the call cannot cause a null invocation.
            var handler = ConnectionTerminated;
            {
                if (handler != null)
                {
                    // A true seekerInitiated maps to BySeeker and false maps to ByAgent;
                    // DropSeeker passes true.
                    var args = seekerInitiated ? ConnectionTerminatedEventArgs.BySeeker : ConnectionTerminatedEventArgs.ByAgent;
                    ThreadPool.QueueUserWorkItem(state =>
                    {
                        handler.Invoke(this, args);
                    });

                }
            }
        }

        /// <summary>
        /// This call drops the seeker as if they disconnected their own browser
        /// </summary>
        public void DropSeeker()
        {
            OnConnectionTerminated(true);
        }

        public event EventHandler<ExpertJoinedEventArgs> ExpertJoined;

        protected void OnExpertJoined(string expertUri, ExpertResponse reason)
        {
            ExpertJoined?.Invoke(this, new ExpertJoinedEventArgs() { ExpertURI = expertUri, Reason = reason });
        }

        public event EventHandler<ExpertLeftEventArgs> ExpertLeft;

        protected void OnExpertLeft(string expertUri)
        {
            var handler = ExpertLeft;
            if (handler != null)
            {
                ThreadPool.QueueUserWorkItem(state =>
                {
                    handler.Invoke(this, new ExpertLeftEventArgs() { ExpertUri = expertUri });
                });
            }
        }

        public abstract string LocalUri { get; }

        protected ISession Session { get; }

        protected string SessionGuid { get; }

        /// <summary>
        /// These three read through Session on each access, so they always reflect the session's
        /// current queue, seeker and expert.
        /// </summary>
        protected IIMQueue Queue => Session.IMQueue;

        protected ISeeker Seeker => Session.Seeker;

        protected IExpert Expert => Session.Expert;

        public abstract Task Establish();
        public abstract Task<bool> SendMessage(string msg, ChimeAttachmentData attachments, ChatID[] skipUsers);
        public abstract Task<bool> SendMessageToAgents(string msg, ChimeAttachmentData attachments);
        public abstract Task Disconnect(bool keepAlive = false);

        protected InboundConnectionBase(ISession session, IIncomingChatConnection connection)
        {
            if (connection == null)
            {
                throw new ArgumentNullException(nameof(connection));
            }

            // The connection is used only for its GUID, which is captured once here.
            Session = session ?? throw new ArgumentNullException(nameof(session));
            SessionGuid = connection.ChatSessionGuid;
        }

        protected void SeekerMessageReceived(MessageReceivedEventArgs e)
        {
            Log.InfoFormat("\nQueue {0} Session {1}\n\tMessage from {2}:", Queue.QueueName, Session.SessionID, e.SenderUri);

            var handler = MessageReceived;
            if (handler != null)
            {
                // The task is started and not awaited; the log line above is written before any
                // handler runs.
                Task.Factory.StartNew(() => handler.Invoke(this, e)).ConfigureAwait(false);
            }
        }
    }
}
