#nullable disable
#pragma warning disable IDE1006
using Chime.Enums;
using DataLayer.DTOs.Dashboard;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Dynamic;
using System.Linq;

namespace QueueBot.Interfaces
{
    public static class SystemVariableExtensions
    {
        /// <summary>
        /// Reads properties from the runtime type rather than ISystemVariables, so a derived
        /// class's extra properties are included too. A null value throws at GetType(). The
        /// ExpandoObject is returned as object; callers reach its members through dynamic or
        /// IDictionary&lt;string, object&gt;.
        /// </summary>
        public static object ToDynamic(this ISystemVariables value)
        {
            IDictionary<string, object> expando = new ExpandoObject();
            foreach (PropertyDescriptor property in TypeDescriptor.GetProperties(value.GetType()))
                expando.Add(property.Name, property.GetValue(value));
            return expando;
        }
    }
    /// <summary>
    /// Used to set descriptions in the System Variable class properties
    /// </summary>
    public class DescriptionAttribute : Attribute
    {
        /// <summary>
        /// Constructor for a description attribute object
        /// </summary>
        /// <param name="desc">System Variable description</param>
        public DescriptionAttribute(string desc)
        {
            // Inside this namespace, [Description] binds to this class rather than the
            // System.ComponentModel one imported above, because a namespace's own types take
            // precedence over using directives.
            Description = desc;
        }

        /// <summary>
        /// Retrieve the attribute description
        /// </summary>
        public string Description { get; private set; }
    }
    /// <summary>
    /// Used to set description in the System Variable class properties
    /// </summary>
    public class CategoryAttribute : Attribute
    {
        /// <summary>
        /// Constructor for a description attribute object
        /// </summary>
        /// <param name="desc">System Variable description</param>
        public CategoryAttribute(string desc)
        {
            // Same precedence as DescriptionAttribute: [Category] in this namespace resolves to
            // this class, not the System.ComponentModel one.
            Category = desc;
        }

        /// <summary>
        /// Retrieve the attribute description
        /// </summary>
        public string Category { get; private set; }
    }

    /// <summary>
    /// Event args for an agent that needs to be marked busy in 1:1 routing
    /// </summary>
    public class LockoutAgentEventArgs : EventArgs
    {
        /// <summary>
        /// The expert to mark busy
        /// </summary>
        public int ExpertID { get; set; }
        /// <summary>
        /// When to mark the expert as "back" (i.e. not busy anymore) in UTC
        /// </summary>
        public DateTime UntilUtc { get; set; }
    }
    public class PickChatArguments
    {
        public string SessionGuid { get; set; }
        public ISession Session { get; set; }
        public int ExpertId { get; set; }
        public Guid OperationID { get; set; }
        public bool IsDecline { get; set; }
        /// <summary>
        /// Defaults to true, so a caller must set it to false explicitly for a non-web pick.
        /// </summary>
        public bool IsWeb { get; set; } = true;
    }
    public class PromptAgentEventArgs : EventArgs
    {
        public List<PromptAgentSession> Sessions { get; set; }

        /// <summary>
        /// Source queue ID causing the event
        /// </summary>
        public int QueueId { get; set; }

        /// <summary>
        /// Leaves Sessions null; only the other constructors guarantee a list.
        /// </summary>
        public PromptAgentEventArgs() { }

        public PromptAgentEventArgs(int queueId, params PromptAgentSession[] sessions)
        {
            QueueId = queueId;
            // A null params array becomes an empty list. Passing a single null session instead
            // gives a one-element list holding null. ToList copies, so later changes to the
            // caller's array are not seen.
            Sessions = (sessions?.ToList()) ?? new();
        }

        public PromptAgentEventArgs(int queueId, IEnumerable<PromptAgentSession> sessions)
        {
            QueueId = queueId;
            // A List<PromptAgentSession> argument binds to this overload rather than params. Null
            // becomes an empty list, and the copy detaches Sessions from the caller's collection.
            Sessions = (sessions?.ToList()) ?? new();
        }
    }
    /// <summary>
    /// Agent prompt for a new chat
    /// </summary>
    public class PromptAgentSession
    {
        /// <summary>
        /// SIP URI of the Agent the object is for
        /// </summary>
        public SipUri AgentUri { get; set; }
        /// <summary>
        /// Agent database ID of the object
        /// </summary>
        public int AgentId { get; set; }
        /// <summary>
        /// Globally unique session identifier
        /// </summary>
        public string SessionGuid { get; set; }
        /// <summary>
        /// Internal session ID
        /// </summary>
        public int SessionId { get; set; }
        /// <summary>
        /// When this offer will expire
        /// </summary>
        public DateTime ExpirationUtc { get; set; }
        /// <summary>
        /// The seeker's original question (or one of them)
        /// </summary>
        public string Question { get; set; }
        /// <summary>
        /// When the session was created
        /// </summary>
        public DateTime SessionStartedUtc { get; set; }
        /// <summary>
        /// Incoming seeker's display name
        /// </summary>
        public string SeekerName { get; set; }
        /// <summary>
        /// Queue database ID where the session is waiting
        /// </summary>
        public int QueueId { get; set; }
        /// <summary>
        /// Queue name (display name) where the session is waiting
        /// </summary>
        public string QueueName { get; set; }
        /// <summary>
        /// Whether this prompt is an invite for multichannel
        /// </summary>
        public bool IsInvite { get; set; }
        /// <summary>
        /// Whether to automatically accept this chat
        /// </summary>
        public bool ForceAccept { get; set; }
        /// <summary>
        /// Whether it's a web only chat
        /// </summary>
        public bool WebOnly { get; set; }
        /// <summary>
        /// Whether Teams resources should be pushed automatically
        /// </summary>
        public bool HideTeamsOption { get; set; }
        /// <summary>
        /// Initial seeker wait time in seconds
        /// </summary>
        public int WaitTimeSeconds { get; set; }
        /// <summary>
        /// Initial seeker connected time in seconds
        /// </summary>
        public int ConnectedTimeSeconds { get; set; }
        /// <summary>
        /// Initial seeker info
        /// </summary>
        public SeekerStub Seeker { get; set; }
        /// <summary>
        /// Current session state string
        /// </summary>
        public string SessionStateStr { get; set; }
        /// <summary>
        /// Current session staste
        /// </summary>
        public SessionState SessionState { get; set; }
        /// <summary>
        /// Seeker ID
        /// </summary>
        public string ReplyConversationId { get; set; }

        /// <summary>
        /// Bot ID
        /// </summary>
        public string BotId { get; set; }

        public string ServiceUrl { get; set; }

        /// <summary>
        /// Constructor for JSON serialization
        /// </summary>
        [Obsolete("Use only for JSON serialization", true)]
        public PromptAgentSession() { }

        /// <summary>
        /// Constructs a programmatic prompt for a session that currently has no agent associated with it
        /// </summary>
        /// <param name="session">The session to construct the prompt for</param>
        /// <param name="expirationUtc">When the offer expires</param>
        /// <param name="webOnly">Whether it's a web only chat</param>
        /// <param name="hideTeamsOption">Whether it should show Teams resources automatically</param>
        public PromptAgentSession(ISession session, DateTime expirationUtc, bool webOnly, bool hideTeamsOption)
        {
            ExpirationUtc = expirationUtc;
            // -1 marks a prompt with no agent yet. AgentUri stays null, and IsInvite and
            // ForceAccept stay false.
            AgentId = -1;
            SessionGuid = session.SessionGuid;
            SessionId = session.SessionID;
            Question = session.Question;
            SessionStartedUtc = session.SessionStartedUtc;
            // session.Seeker and session.IMQueue must be non-null here, or construction throws.
            SeekerName = session.Seeker.SeekerDN;
            QueueId = session.QueueID;
            QueueName = session.IMQueue.QueueName;
            WebOnly = webOnly;
            // The int cast truncates toward zero, so 59.9 s elapsed becomes 59. Both durations are
            // snapshots taken when the prompt is built and are not refreshed later.
            WaitTimeSeconds = (int)session.WaitTime.Elapsed().TotalSeconds;
            ConnectedTimeSeconds = (int)session.ConnectedTime.Elapsed().TotalSeconds;
            Seeker = new()
            {
                SeekerID = session.Seeker.SeekerId,
                SeekerName = session.Seeker.SeekerDN,
                SeekerEmail = session.Seeker.Email,
            };
            // Both forms of the state are taken from the same read, so they agree when
            // constructed. Later changes to the session do not update them.
            SessionStateStr = session.State.ToString();
            SessionState = session.State;
            HideTeamsOption = hideTeamsOption;
        }

        /// <summary>
        /// Constructs an agent-specific prompt for a particular session
        /// </summary>
        /// <param name="agent">The expert to construct the prompt for</param>
        /// <param name="session">The session to construct the prompt for</param>
        /// <param name="expirationUtc">When the offer expires</param>
        /// <param name="isInvite">Whether it's an invite to the experts multichannel queue</param>
        /// <param name="webOnly">Whether it's a web only chat</param>
        /// <param name="hideTeamsOption">Whether it should show Teams resources automatically</param>
        /// <param name="forceAccept">Whether it should automatically accept the chat</param>
        public PromptAgentSession(IExpert agent, ISession session, DateTime expirationUtc, bool isInvite, bool webOnly, bool hideTeamsOption, bool forceAccept)
        {
            ExpirationUtc = expirationUtc;
            // Explicit cast of agent.Uri; this is the only constructor that fills AgentUri.
            AgentUri = (SipUri)agent.Uri;
            AgentId = agent.ID;
            SessionGuid = session.SessionGuid;
            SessionId = session.SessionID;
            Question = session.Question;
            SessionStartedUtc = session.SessionStartedUtc;
            SeekerName = session.Seeker.SeekerDN;
            QueueId = session.QueueID;
            QueueName = session.IMQueue.QueueName;
            IsInvite = isInvite;
            ForceAccept = forceAccept;
            WebOnly = webOnly;
            // Truncated to whole seconds, like the agentless constructor.
            WaitTimeSeconds = (int)session.WaitTime.Elapsed().TotalSeconds;
            ConnectedTimeSeconds = (int)session.ConnectedTime.Elapsed().TotalSeconds;
            Seeker = new()
            {
                SeekerID = session.Seeker.SeekerId,
                SeekerName = session.Seeker.SeekerDN,
                SeekerEmail = session.Seeker.Email,
            };
            SessionStateStr = session.State.ToString();
            SessionState = session.State;
            HideTeamsOption = hideTeamsOption;
        }
    }
    /// <summary>
    /// Details on events that traverse whether one or more agents can accept calls or not
    /// </summary>
    public class QueueAvailabilityEventArgs : EventArgs
    {
        public int QueueID { get; set; }
        public bool IsOnline { get; set; }
        public DateTime TimestampUTC { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="QueueAvailabilityEventArgs"/> class.
        /// </summary>
        public QueueAvailabilityEventArgs() { }

        /// <summary>
        /// Initializes a new instance of the <see cref="QueueAvailabilityEventArgs"/> class.
        /// </summary>
        /// <param name="queueId">Queue ID to report</param>
        /// <param name="isOnline">Whether any agents can accept work for this queue</param>
        public QueueAvailabilityEventArgs(int queueId, bool isOnline)
        {
            // Parameterless construction leaves TimestampUTC at DateTime.MinValue. This
            // constructor stamps the time the args were created, not when availability actually
            // changed.
            this.QueueID = queueId;
            this.IsOnline = isOnline;
            this.TimestampUTC = DateTime.UtcNow;
        }
    }

    public class QueueStartValidationResult
    {
        /// <summary>
        /// Title to display for a given message
        /// </summary>
        public string Subject { get; set; }
        /// <summary>
        /// More detailed information, explanation of the issue, or resolution for the issue being reported
        /// </summary>
        public string Message { get; set; }
    }
    /// <summary>
    /// Event arguments for the seeker request received event
    /// </summary>
    public class SeekerRequestReceivedEventArgs : EventArgs
    {
        /// <summary>
        /// Connection object for the seeker request
        /// </summary>
        public IIncomingChatConnection Connection { get; set; }
    }
    /// <summary>
    /// Event arguments for the session state changed event
    /// </summary>
    public class SessionStateChangedEventArgs : EventArgs
    {
        public Chime.Enums.SessionState PreviousState { get; set; }
        public Chime.Enums.SessionState CurrentState { get; set; }
        /// <summary>
        /// Computed from CurrentState and has no setter, so it always matches CurrentState and a
        /// deserializer cannot assign it.
        /// </summary>
        public string CurrentStateStr { get => CurrentState.ToString(); }
        public string SessionGuid { get; set; }
        public int QueueID { get; set; }
        public SipUri Endpoint { get; set; }
        public DateTime TimestampUTC { get; set; }
        public int SessionID { get; set; }
        public string AgentName { get; set; }
        public int WaitTimeSeconds { get; set; }
        public int ConnectedTimeSeconds { get; set; }

        /// <summary>
        /// We record the ID of the stored conversation representing the seeker's chat with <em>us</em> on the master
        /// conversation. We use it to reply to the seeker's customer experience ratings. It can be recreated by
        /// connecting to the bot using the <c>conversationReference</c> column.
        /// </summary>
        public string SeekerConversationID { get; set; }

        /// <summary>
        /// Every property stays at its default, including TimestampUTC at DateTime.MinValue.
        /// </summary>
        public SessionStateChangedEventArgs() { }
        /// <summary>
        /// Takes the current state before the previous one, which is easy to swap by mistake.
        /// Endpoint, SessionID, AgentName and both durations are not set here and remain at their
        /// defaults until the caller assigns them.
        /// </summary>
        public SessionStateChangedEventArgs(SessionState current, SessionState previous, string sessionGuid, int queueId, string seekerConversationID)
        {
            CurrentState = current;
            PreviousState = previous;
            SessionGuid = sessionGuid;
            QueueID = queueId;
            // Stamped when the args are built, not when the state actually changed.
            TimestampUTC = DateTime.UtcNow;
            SeekerConversationID = seekerConversationID;
        }
    }
}
