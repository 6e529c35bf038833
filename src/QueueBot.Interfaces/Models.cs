#nullable disable
#pragma warning disable IDE1006
namespace QueueBot.Interfaces
{
    using Chime.Enums;
    using Chime.Utils;
    using DataLayer;
    using DataLayer.DTOs;
    using DataLayer.DTOs.Alert;
    using DataLayer.DTOs.Dashboard;
    using Microsoft.Bot.Connector;
    using Microsoft.Bot.Schema;
    using Newtonsoft.Json;
    using System;
    using System.Collections.Generic;
    using System.Collections.Immutable;
    using System.Linq;

    /// <summary>
    /// Immutable identifier for a conversation with a user
    /// </summary>
    public class ChatID : IEquatable<ChatID>
    {
        /// <summary>
        /// The ID string
        /// </summary>
        public string ID { get; }

        /// <summary>
        /// Construct an ID object with the ID specified (i.e. the conversation ID from the bot SDK)
        /// </summary>
        /// <param name="id">The conversation ID</param>
        [JsonConstructor]
        public ChatID(string id)
        {
            // ID is stored as given. Equality and hashing ignore case, so IDs that differ only in
            // letter case are the same chat.
            ID = id;
        }

        /// <summary>
        /// Leaves ID null.
        /// </summary>
        [Obsolete("JSON SERIALIZATION ONLY!")]
        public ChatID() { }

        /// <summary>
        /// Checks if another ID is the same as this object
        /// </summary>
        /// <param name="other"></param>
        /// <returns></returns>
        public bool Equals(ChatID other)
        {
            if (other is null)
            {
                return false;
            }
            if (ReferenceEquals(this, other))
            {
                return true;
            }
            return string.Equals(ID, other.ID, StringComparison.OrdinalIgnoreCase);
        }
        public override bool Equals(object obj)
        {
            if (obj is null)
            {
                return false;
            }
            if (ReferenceEquals(this, obj))
            {
                return true;
            }
            // Requires an exact type match, so a subclass instance never equals a ChatID.
            if (obj.GetType() != GetType())
            {
                return false;
            }
            return Equals((ChatID)obj);
        }
        public override int GetHashCode()
        {
            // Uses the same case-insensitive comparer as Equals, so equal IDs hash alike in
            // dictionaries and sets.
            return StringComparer.OrdinalIgnoreCase.GetHashCode(ID);
        }
        public static bool operator ==(ChatID left, ChatID right)
        {
            // Static object.Equals handles nulls: two null ChatIDs are equal, and a null never
            // equals a non-null one.
            return Equals(left, right);
        }
        public static bool operator !=(ChatID left, ChatID right)
        {
            return !Equals(left, right);
        }

        public override string ToString()
        {
            return ID;
        }
    }
    /// <summary>
    /// Object for sending new data to an Agent
    /// </summary>
    public class ChimeAttachmentData
    {
        /// <summary>
        /// Use the predefined <see cref="ChimeAttachmentData"/> constructor that uses this value to specify empty data
        /// </summary>
        public const ChimeAttachmentData None = null;

        /// <summary>
        /// Checks if there are any attachments
        /// </summary>
        public bool HasAttachments
        {
            get
            {
                return Attachments.Count > 0;
            }
        }

        /// <summary>
        /// The attachments to be shown. May be <see langword="null"/> or empty.
        /// </summary>
        public List<Attachment> Attachments { get; set; } = new();
        /// <summary>
        /// How items should be laid out; valid values are "list" and "carousel".
        /// </summary>
        public string AttachmentLayout { get; set; } = "list";

        /// <summary>
        /// A null params array yields an empty list rather than null.
        /// </summary>
        public ChimeAttachmentData(params Attachment[] attachments)
        {
            this.Attachments = (attachments ?? new Attachment[0]).ToList();
        }

        public ChimeAttachmentData(IEnumerable<Attachment> attachments)
        {
            // ToList copies, so later changes to the source do not affect this object; a null
            // sequence throws.
            this.Attachments = attachments.ToList();
        }

        public ChimeAttachmentData(string layout, params Attachment[] attachments)
        {
            // Layout is taken as given; only "list" and "carousel" are documented as valid.
            this.AttachmentLayout = layout;
            this.Attachments = (attachments ?? new Attachment[0]).ToList();
        }

        public ChimeAttachmentData(string layout, IEnumerable<Attachment> attachments)
        {
            this.AttachmentLayout = layout;
            this.Attachments = attachments.ToList();
        }
    }
    /// <summary>
    /// Object representing a context window tab to be sent to an Agent
    /// </summary>
    public class ContextWindowTab
    {
        /// <summary>
        /// URL of the resource
        /// </summary>
        /// <remarks>
        /// When <see cref="ShowOnLeftNav"/> is <em>true</em>, this will be loaded into an iframe, so this may have
        /// restrictions such as <em>X-Frame-Options</em> headers. In all cases, there will likely be limitations on
        /// what can be displayed in a Teams context window.
        /// </remarks>
        public string URL { get; set; }
        /// <summary>
        /// Name of the website or resource
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// Internal ID of the tab used by Teams as an index into the list of all tabs to be shown
        /// </summary>
        public string ID { get; set; }
        /// <summary>
        /// Specifies whether to embed in an iframe. false opens as a new window, which is the only option for Twitter
        /// </summary>
        public bool ShowOnLeftNav { get; set; }

        /// <summary>
        /// Default constructor, required for JSON deserialization
        /// </summary>
        public ContextWindowTab() { }

        /// <summary>
        /// Create a context window object based on a custom tab
        /// </summary>
        /// <param name="tab">Information about the tab from the database</param>
        /// <param name="id">Unique ID for this tab in the new tab list</param>
        public ContextWindowTab(CustomTab tab, int id)
        {
            if (tab == null)
                throw new ArgumentNullException(nameof(tab));
            URL = tab.URL;
            Name = tab.NameOfTab;
            // Prefix plus index, so id 3 gives "customTab3". Callers must pass an id that is
            // unique within the tab list.
            ID = $"customTab{id}";
            // Tabs that cannot be embedded open in a new window instead.
            ShowOnLeftNav = tab.CanEmbedInIframe;
        }
    }
    /// <summary>
    /// Event object specifying information about enabling text input for an Agent
    /// </summary>
    public class EnableTextInputArgs : EventArgs
    {
        /// <summary>
        /// Globally unique session identifier
        /// </summary>
        public string SessionGuid { get; set; }
        /// <summary>
        /// Enable text input from Agent
        /// </summary>
        public bool Enable { get; set; }

        /// <summary>
        /// Constructor for the object
        /// </summary>
        /// <param name="sessGuid">Unique IM session ID</param>
        /// <param name="enable">Enable text entry</param>
        public EnableTextInputArgs(string sessGuid, bool enable)
        {
            this.Enable = enable;
            this.SessionGuid = sessGuid;
        }
    }

    /// <summary>
    /// Event arguments sent when a chat has been disconnected
    /// </summary>
    public class ConnectionTerminatedEventArgs : EventArgs
    {
        /// <summary>
        /// Indicates that a chat is still active
        /// </summary>
        public const ConnectionTerminatedEventArgs StillConnected = null;

        /// <summary>
        /// Indicates whether the connection was closed by the seeker ("-[Seeker] left the chat-") or an Expert
        /// ("-[Someone] left the chat-")
        /// </summary>
        public bool SeekerInitiated { get; set; }
#pragma warning disable 0618 // Shouldn't be creating these without a value other than for serialization
        /// <summary>
        /// Constructor only for JSON serialization
        /// </summary>
        [Obsolete("Only for JSON serialization", true)]
        public ConnectionTerminatedEventArgs()
        {
        }
#pragma warning restore 0618 // Shouldn't be creating these without a value other than for serialization

        /// <summary>
        /// Constructor that specifies which party initiated the disconnect
        /// </summary>
        /// <param name="bySeeker">Whether the seeker initiated the disconnect
        /// <br/>
        /// -or-
        /// <br/>
        /// <see langword="false"/> if an Agent initiated the disconnect</param>
        public ConnectionTerminatedEventArgs(bool bySeeker)
        {
            SeekerInitiated = bySeeker;
        }

        /// <summary>
        /// Returns a <see cref="ConnectionTerminatedEventArgs"/> object specifying that an Agent initiated the disconnect
        /// </summary>
        public static readonly ConnectionTerminatedEventArgs ByAgent = new(false);

        /// <summary>
        /// Returns a <see cref="ConnectionTerminatedEventArgs"/> object specifying that the seeker initiated the disconnect
        /// </summary>
        public static readonly ConnectionTerminatedEventArgs BySeeker = new(true);
    }

    /// <summary>
    /// Event arguments sent when an expert joins our chat
    /// </summary>
    public class ExpertJoinedEventArgs : EventArgs
    {
        /// <summary>
        /// Tel URI of the expert
        /// </summary>
        public string ExpertURI { get; set; }
        /// <summary>
        /// Reason for joining the chat, which indicates whether it was due to a transfer or an invite
        /// Other fields are populated depending on these values
        /// </summary>
        public ExpertResponse Reason { get; set; }
    }
    /// <summary>
    /// Event sent when an expert or the expert's master session has been disconnected for some reason other than
    /// a call transfer or seeker disconnect
    /// </summary>
    public class ExpertLeftEventArgs : EventArgs
    {
        /// <summary>
        /// Expert URI of the expert that left
        /// </summary>
        public string ExpertUri { get; set; }
    }
    /// <summary>
    /// Event object specifying information about sending an Agent text resource
    /// </summary>
    public class SendTextResourceEventArgs : EventArgs
    {
        /// <summary>
        /// What caused the text resource to need to be sent
        /// </summary>
        public TextResourceTypes Type { get; set; }
    }
    /// <summary>
    /// Event arguments sent when a conference URL has changed
    /// </summary>
    public class ConferenceUrlChangedEventArgs : EventArgs
    {
        /// <summary>
        /// The new conference URL currently associated with the session
        /// </summary>
        public string Url { get; set; }
    }
    /// <summary>
    /// Event object specifying information about sending an alert
    /// </summary>
    public class AlertSentArgs : EventArgs
    {
        /// <summary>
        /// Whether the alert was sent successfully
        /// </summary>
        public bool Success { get; private set; }

        /// <summary>
        /// Alert ID
        /// </summary>
        public int AlertId { get; private set; }
        /// <summary>
        /// Delivery ID
        /// </summary>
        public int DeliveryId { get; private set; }
        /// <summary>
        /// Alert recipient
        /// </summary>
        public RecipientAddress Recipient { get; private set; }

        /// <summary>
        /// Values are copied out of the alert here, so the alert must not be null.
        /// </summary>
        public AlertSentArgs(AlertInstance alert, bool success)
        {
            Success = success;
            AlertId = alert.AlertId;
            Recipient = alert.Recipient;
            DeliveryId = alert.DeliveryId;
        }
    }
    /// <summary>
    /// Specifies an expert that is currently online or offline, and what queue or state created the event
    /// </summary>
    /// <remarks>
    /// We also record if this is caused by a session entering a state (e.g., connected or completed), and if so,
    /// store the associated session ID. This is not guaranteed correct, because of the way sessions are tracked on the
    /// expert side. It's only a best-effort system, so may show some incorrect events, so should not be relied upon for
    /// anything more than informational logging.
    /// <br/>
    /// It is possible for two sessions to share this object, so it cannot be used to correlate events reliably. For instance,
    /// a session may be still active, while the expert is sent a request. Then the session state could change to connected,
    /// then the expert sends a reply to the request. At this point, the same object would exist for both sessions.
    /// </remarks>
    public class ExpertActiveSession : IEquatable<ExpertActiveSession>
    {
        /// <summary>
        /// The timestamp is kept but plays no part in equality.
        /// </summary>
        public ExpertActiveSession(int sessionID, int queueID, DateTime timestampUTC)
        {
            SessionID = sessionID;
            QueueID = queueID;
            TimestampUTC = timestampUTC;
        }

        public bool Equals(ExpertActiveSession other)
        {
            if (other is null)
            {
                return false;
            }
            if (ReferenceEquals(this, other))
            {
                return true;
            }
            // Only SessionID and QueueID define identity; timestamp, queue name and state are
            // ignored. Contains or Remove on a list therefore matches whatever those other values
            // are.
            return SessionID == other.SessionID && QueueID == other.QueueID;
        }
        public override bool Equals(object obj)
        {
            if (obj is null)
            {
                return false;
            }
            if (ReferenceEquals(this, obj))
            {
                return true;
            }
            if (obj.GetType() != GetType())
            {
                return false;
            }
            return Equals((ExpertActiveSession)obj);
        }
        public override int GetHashCode()
        {
            // Mixes the same two fields Equals uses, so equal objects hash alike.
            return SessionID * 397 ^ QueueID;
        }
        public static bool operator ==(ExpertActiveSession left, ExpertActiveSession right)
        {
            return Equals(left, right);
        }
        public static bool operator !=(ExpertActiveSession left, ExpertActiveSession right)
        {
            return !Equals(left, right);
        }

        /// <summary>
        /// Internal session ID
        /// </summary>
        public int SessionID { get; }
        /// <summary>
        /// Queue ID currently associated with the session
        /// </summary>
        public int QueueID { get; }
        public DateTime TimestampUTC { get; }
        /// <summary>
        /// Queue name currently associated with the session
        /// </summary>
        public string QueueName { get; set; }
        /// <summary>
        /// Human-readable string indicating current state
        /// </summary>
        public string State { get; set; }
    }
    /// <summary>
    /// Event arguments sent when an expert is either free to accept seekers, or is currently connected to one or more seekers
    /// </summary>
    public class ExpertConcurrentSeekerChangedEventArgs : EventArgs
    {
        public ExpertConcurrentSeekerChangedEventArgs(int id, int queueId, int sessionId, ConcurrentChatChangeReason reason)
        {
            ExpertId = id;
            // Stamped at construction, so it records when the args were built, not when they are
            // handled.
            TimestampUtc = DateTime.UtcNow;
            SourceQueueId = queueId;
            Reason = reason;
            SessionId = sessionId;
        }

        /// <summary>
        /// Leaves every field at its default, including a Reason of 0, which has no named value.
        /// </summary>
        public ExpertConcurrentSeekerChangedEventArgs() { }

        /// <summary>
        /// Internal ID of the expert who is free/busy, and whether that expert was pulled off another queue
        /// </summary>
        public int ExpertId { get; set; }
        /// <summary>
        /// When the queue is considering this expert busy or free
        /// </summary>
        public DateTime TimestampUtc { get; set; }
        /// <summary>
        /// Source queue ID causing the event
        /// </summary>
        public int SourceQueueId { get; set; }
        /// <summary>
        /// Session ID for this event
        /// </summary>
        public int SessionId { get; set; }
        /// <summary>
        /// Details about why the expert is online or offline
        /// </summary>
        public ConcurrentChatChangeReason Reason { get; set; }

        public override string ToString()
        {
            // Reason prints by enum name; because values have aliases, any alias of that value may
            // be printed.
            return $"Queue {SourceQueueId} Session {SessionId} - Expert {ExpertId} {Reason} at {TimestampUtc}";
        }
    }
    public class ExpertPresenceChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Expert URI that changed presence
        /// </summary>
        public string ExpertUri { get; set; }

        /// <summary>
        /// What type of presence this agent is reporting
        /// </summary>
        public PresenceAvailability State { get; set; }
    }
    /// <summary>
    /// Details of the health status of an alias monitor
    /// </summary>
    public class AliasDispatcherHealth
    {
        /// <summary>
        /// The URI of the bot connector
        /// </summary>
        [JsonProperty] public SipUri URI { get; set; }
        /// <summary>
        /// The name of the Teams Connector bot
        /// </summary>
        [JsonProperty] public string BotName { get; set; }
        /// <summary>
        /// The state of the application
        /// </summary>
        [JsonProperty] public AliasState State { get; set; }
        /// <summary>
        /// More detailed human-readable status information
        /// </summary>
        [JsonProperty] public string Details { get; set; }
        /// <summary>
        /// The number of sessions currently under management
        /// </summary>
        [JsonProperty] public int ActiveSessions { get; set; }

        /// <summary>
        /// Create an object indicating that a particular alias was not found
        /// </summary>
        /// <param name="uri">The requested URI that could not be found</param>
        /// <returns>An object indicating that the alias URI was not found</returns>
        public static AliasDispatcherHealth NotFound(SipUri uri)
        {
            // State is Unknown and ActiveSessions stays 0.
            return new()
            {
                URI = uri,
                State = AliasState.Unknown,
                Details = "Not found"
            };
        }

        /// <summary>
        /// Create an object indicating that a particular alias could not be examined
        /// </summary>
        /// <param name="uri">The alias URI that caused the exception</param>
        /// <param name="ex">The exception that occurred</param>
        /// <returns>An object indicating that the alias could not be examined</returns>
        public static AliasDispatcherHealth Error(SipUri uri, Exception ex)
        {
            // Reported as SignedOut, which is also named Offline; only the exception's message is
            // kept.
            return new()
            {
                URI = uri,
                State = AliasState.SignedOut,
                Details = ex.Message
            };
        }

        /// <summary>
        /// Returns an overview human-readable string of the health
        /// </summary>
        /// <returns>String containing the URI, state, details, and number of chats that are managed</returns>
        public override string ToString()
        {
            // Prints as "URI: State Details N chats".
            return $"{URI}: {State} {Details} {ActiveSessions} chats";
        }
    }

    /// <summary>
    /// Represents the running status of a single alias (channel)
    /// </summary>
    public class AliasStateEventArgs
    {
        /// <summary>
        /// Unique ID for this event
        /// </summary>
        [JsonProperty] public Guid CorrelationID { get; set; } = Guid.NewGuid();
        /// <summary>
        /// Queue that owns this event
        /// </summary>
        [JsonProperty] public int QueueId { get; set; }
        /// <summary>
        /// State of all Teams Connectors associated with this queue
        /// </summary>
        [JsonProperty] public List<AliasDispatcherHealth> DispatcherStatus { get; set; }

        /// <summary>
        /// Human-readable string describing the status of each dispatcher that belongs to this queue
        /// </summary>
        /// <returns>A queue-level status line followed by individual lines for each alias that's reported</returns>
        public override string ToString()
        {
            // One header line, then one line per dispatcher, each ending in CRLF.
            return $"Alias dispatcher update {CorrelationID} from queue {QueueId}\r\n" +
                DispatcherStatus.Aggregate(string.Empty, (s, health) => s + $"{health}\r\n");
        }
    }
    /// <summary>
    /// Serializable system variable expert object
    /// </summary>
    [Serializable]
    public class SysVarExpert : ISysVarExpert
    {
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Constructor to initialize the instance variables for serialization
        /// </summary>
        public SysVarExpert()
        {
            // ID starts at -1 here, whereas the URI-and-name constructor leaves it at 0.
            Uri = string.Empty;
            ExpertDN = string.Empty;
            FirstName = string.Empty;
            LastName = string.Empty;
            Email = string.Empty;
            ID = -1;
        }

        private SysVarExpert(string uri, string name)
        {
            // Null arguments throw here; Create(string, string) catches that and returns a
            // fallback object.
            Uri = uri ?? throw new ArgumentNullException(nameof(uri));
            ExpertDN = name ?? throw new ArgumentNullException(nameof(name));
            // Splits on single spaces: "x y z" gives first name "x" and last name "z". A one-word
            // name fills both, and an empty name gives empty strings. Split always returns at
            // least one element, so the null fallbacks never apply.
            string[] parts = ExpertDN.Split(' ');
            FirstName = parts.FirstOrDefault() ?? string.Empty;
            LastName = parts.LastOrDefault() ?? string.Empty;
            // Email is the URI minus a leading four-character "sip:" prefix; any other URI gives
            // an empty email.
            Email = Uri.StartsWith("sip:") ? Uri.Substring(4) : string.Empty;
        }

        public SysVarExpert(IExpert expert)
        {
            Uri = expert.Uri;
            ExpertDN = expert.ExpertDN;
            FirstName = expert.FirstName;
            LastName = expert.LastName;
            Email = expert.Email;
            ID = expert.ID;
        }

        /// <summary>
        /// Method to create an instance of SysVarExpert from a given IExpert object
        /// </summary>
        /// <param name="expert">IExpert object to extract data from it</param>
        /// <returns>An instance of SysVarExpert</returns>
        public static SysVarExpert Create(IExpert expert)
        {
            // Null in, null out.
            if (expert == null)
            {
                return null;
            }
            return new SysVarExpert(expert);
        }

        /// <summary>
        /// Creates an instance of SysVarExpert based on the provided URI and name.
        /// </summary>
        /// <param name="uri">The URI of the expert. If null, an empty string is used as default.</param>
        /// <param name="name">The name of the expert. If null, an empty string is used as default.</param>
        /// <returns>An instance of SysVarExpert.</returns>
        public static SysVarExpert Create(string uri, string name)
        {
            try
            {
                return new SysVarExpert(uri, name);
            }
            catch (Exception ex)
            {
                Log.Error($"SysVarExpert.Create: Exception creating SysVarExpert\r\nuri={uri}\r\nname={name}", ex);
                // Keeps the given inputs, with empty strings for nulls. Because the default
                // constructor runs first, the first name, last name and email stay empty and ID
                // stays -1.
                return new SysVarExpert
                {
                    ExpertDN = name ?? string.Empty,
                    Uri = uri ?? string.Empty,
                };
            }
        }

        /// <summary>
        /// Returns a string representation of the ExpertDN
        /// </summary>
        /// <returns>String representation of ExpertDN</returns>
        public override string ToString()
        {
            return ExpertDN;
        }

        /// <summary>
        /// SIP URI of the Expert
        /// </summary>
        public string Uri { get; set; }
        /// <summary>
        /// Expert display name
        /// </summary>
        public string ExpertDN { get; set; }
        /// <summary>
        /// Email address for the expert
        /// </summary>
        public string Email { get; set; }
        /// <summary>
        /// Expert last name
        /// </summary>
        public string LastName { get; set; }
        /// <summary>
        /// Expert first name
        /// </summary>
        public string FirstName { get; set; }
        /// <summary>
        /// Expert DB UID
        /// </summary>
        public int ID { get; set; }
    }
    /// <summary>
    /// Routing settings from the associated queue
    /// </summary>
    public class QueueRoutingSettings
    {
        
        private const int DefaultAcceptTimeoutSeconds = 30;
        private const int DefaultSeekerTimeoutSeconds = 300;

        /// <summary>
        /// queueDef must not be null.
        /// </summary>
        public QueueRoutingSettings(QueueRecord queueDef)
        {
            FifoRouting = queueDef.FifoRouting;
            RoutingOptions = queueDef.RoutingOptions;
            ExpertTimeOutSeconds = queueDef.AcceptTimeout.GetValueOrDefault(DefaultAcceptTimeoutSeconds);
            // Zero or negative falls back to 30 seconds.
            if (ExpertTimeOutSeconds <= 0)
            {
                ExpertTimeOutSeconds = DefaultAcceptTimeoutSeconds;
            }
            SeekerTimeOutSeconds = queueDef.SeekerTimeOut.GetValueOrDefault(DefaultSeekerTimeoutSeconds);
            // Only zero falls back to 300 seconds; a negative value is kept.
            if (SeekerTimeOutSeconds == 0)
            {
                SeekerTimeOutSeconds = DefaultSeekerTimeoutSeconds;
            }
            AlwaysOn = queueDef.AlwaysOn;
            TeamsChannel = queueDef.TeamsChannel;
            DefaultServiceUrl = queueDef.DefaultServiceUrl;
            AutoDeflectionMode = queueDef.AutoDeflectMode;
            // Derived once here; changing RoutingOptions later does not update it.
            WebUIOnly = queueDef.RoutingOptions.HasFlag(RoutingOptions.WebUIOnly);
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="QueueRoutingSettings"/> class, constructor
        /// sets the default values which are considered to be the minimum acceptable values. Use benefits
        /// when queue information is not available for validation.
        /// </summary>
        public QueueRoutingSettings()
        {
            // TeamsChannel, AutoDeflectionMode and WebUIOnly keep their type defaults here, so
            // TeamsChannelId is null.
            AlwaysOn = false;
            SeekerTimeOutSeconds = DefaultSeekerTimeoutSeconds;
            ExpertTimeOutSeconds = DefaultAcceptTimeoutSeconds;
            FifoRouting = false;
            RoutingOptions = RoutingOptions.None;
            DefaultServiceUrl = "https://smba.trafficmanager.net/amer/";
        }
        /// <summary>
        /// Expert timeout value in seconds to use for this queue
        /// </summary>
        public int ExpertTimeOutSeconds { get; set; }
        /// <summary>
        /// Seeker (customer) timeout value in seconds to use for this queue
        /// </summary>
        public int SeekerTimeOutSeconds { get; set; }
        /// <summary>
        /// Flag to disable the check for the bot having an active session to do
        /// queue availability determination. This is used for call-only or anonymous inbound access to the system
        /// where there's no interactive agent login
        /// </summary>
        public bool AlwaysOn { get; set; }
        /// <summary>
        /// Flag indicating that no consult time must be accepted with zero time delay
        /// </summary>
        public bool FifoRouting { get; set; }
        /// <summary>
        /// Routing options enabled for this queue
        /// </summary>
        public RoutingOptions RoutingOptions { get; set; }

        /// <summary>
        /// Teams channel ID to use when publishing events
        /// </summary>
        public string TeamsChannelId => TeamsChannel?.ChannelId;
        
        /// <summary>
        /// The Microsoft Teams channel to publish events to
        /// </summary>
        public TeamsChannel TeamsChannel { get; set; }
        /// <summary>
        /// Default service URL to use for this queue to start conversations on
        /// </summary>
        public string DefaultServiceUrl { get; set; }
        /// <summary>
        /// Mode of operation for automatic deflection
        /// </summary>
        public DeflectionMode AutoDeflectionMode { get; set; }

        /// <summary>
        /// Whether this queue is configured in Web UI only mode
        /// </summary>
        public bool WebUIOnly { get; set; }
    }
    /// <summary>
    /// Information about a queue
    /// </summary>
    public class QueueInfo
    {
        /// <summary>
        /// Create an empty queue info object
        /// </summary>
        /// <param name="id">Associated queue ID</param>
        /// <param name="name">Associated queue name</param>
        public QueueInfo(int id, string name)
        {
            ID = id;
            QueueName = name;
            Online = false;
            // Starts with empty credentials, and MaxExperts stays 0 until assigned. The
            // record-based constructor replaces Creds.
            Creds = new();
        }

        /// <summary>
        /// Create a queue info object with some basic queue credentials that were retrieved from the database
        /// </summary>
        /// <param name="queueDef">Queue Definition from the database</param>
        /// <param name="cred">Queue credentials from the queue</param>
        public QueueInfo(QueueRecord queueDef, QueueLoginCredentials cred) : this(queueDef.QueueID, queueDef.Name)
        {
            Online = false;
            // Creds is get-only, so a constructor is the only place it can be set.
            Creds = cred;
        }

        /// <summary>
        /// Queue ID from the database
        /// </summary>
        public int ID { get; }
        /// <summary>
        /// Display name of the queue
        /// </summary>
        public string QueueName { get; set; }
        /// <summary>
        /// Flag indicating if the queue is supposed to be online (i.e. Open) or offline (i.e. Closed)
        /// </summary>
        public bool Online { get; set; }
        /// <summary>
        /// Maximum number of experts supported (simultaneous sessions per expert) for this queue
        /// </summary>
        public int MaxExperts { get; set; }
        /// <summary>
        /// Login credentials for the for accessing the associated Teams Connector bots
        /// </summary>
        public QueueLoginCredentials Creds { get; }
    }
    /// <summary>
    /// Event arguments for when a queue goes online/offline
    /// </summary>
    public class QueueStateChangedEventArgs : EventArgs
    {
        /// <summary>
        /// The ID of the queue being affected
        /// </summary>
        public int QueueID { get; set; }
        /// <summary>
        /// Whether the queue is online or offline
        /// </summary>
        public bool Online { get; set; }
    }
    /// <summary>
    /// Details on events that traverse the QS -&gt; VDI boundary
    /// </summary>
    public class SeekerWaitingEventArgs : EventArgs
    {
        public int QueueID { get; set; }
    }
    /// <summary>
    /// Details on events that traverse the QS -&gt; VDI boundary
    /// </summary>
    public class SeekerConnectedEventArgs : EventArgs
    {
        public int QueueID { get; set; }
    }
    /// <summary>
    /// Details on events that traverse the QS -&gt; VDI boundary
    /// </summary>
    public class SeekerCompletedEventArgs : EventArgs
    {
        public int QueueID { get; set; }
    }
    /// <summary>
    /// Event object specifying information about sending an Agent new context window tabs
    /// </summary>
    public class NewContextWindowTabsArgs : EventArgs
    {
        /// <summary>
        /// Globally unique session identifier
        /// </summary>
        public string SessionGuid { get; set; }
        /// <summary>
        /// Collection of context window tab objects to send
        /// </summary>
        public List<ContextWindowTab> CustomTabs { get; set; }
    }
    /// <summary>
    /// Event arguments sent when the seeker is asking a new question
    /// </summary>
    public class NewSeekerQuestionArgs : EventArgs
    {
        /// <summary>
        /// Globally unique session identifier
        /// </summary>
        public string SessionGuid { get; set; }
        /// <summary>
        /// New question the seeker is asking
        /// </summary>
        public string NewQuestion { get; set; }
    }
    /// <summary>
    /// Event arguments for a queue that can't be monitored for new work because of configuration issues
    /// </summary>
    public class FatalQueueErrorEventArgs : EventArgs
    {
        /// <summary>
        /// The ID of the queue getting the monitor to stop
        /// </summary>
        public int QueueID { get; set; }
        /// <summary>
        /// Copy of the TGURL that can't be accessed
        /// </summary>
        public string QueueURI { get; set; }
        /// <summary>
        /// The name of the queue getting the monitor to stop
        /// </summary>
        public string QueueName { get; set; }
        /// <summary>
        /// Human-readable error message to show the user explaining what's wrong with the queue configuration
        /// </summary>
        public string ErrorMessage { get; set; }
    }
    /// <summary>
    /// Event object notifying about expert's today chat statistic
    /// </summary>
    public class ExpertChatsTodayChangedEventArgs
    {
        /// <summary>
        /// Plain data object; unlike the other event types here, it does not derive from EventArgs.
        /// </summary>
        public int ExpertId { get; set; }
        public int ChatsToday { get; set; }
    }
}
