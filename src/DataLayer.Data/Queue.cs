/*
 * Maps one row of dbo.Queues to an entity whose scalar properties are the columns and whose
 * association properties hold related rows for LINQ to SQL. Foreign keys to parents sit in ID
 * columns paired with EntityRef fields. Each reference setter copies the parent's key into its
 * column, and the Channel and License setters also move the queue between the old and new parent's
 * Queues collections. Child rows live in EntitySet fields created in the constructor, with
 * callbacks that point each added child at this queue and clear the link on removal. WebClientJoin
 * and QueueTeamChannels are single child rows keyed by this queue's own QueueID.
 */
using System.Data.Linq;
using System.Data.Linq.Mapping;

namespace DataLayer.Data
{
    [Table(Name = "dbo.Queues")]
    public partial class Queue
    {
        /// <summary>
        /// References to parent rows. Each is either loaded by LINQ to SQL or assigned through the
        /// matching property, whose setter keeps the paired ID column in step.
        /// </summary>
        private EntityRef<Channel> _Channel;
        private EntityRef<Expert> _Expert;
        private EntityRef<License> _License;
        private EntityRef<Organization> _Organization;
        private EntityRef<QueueMode> _QueueMode;
        private EntityRef<QueueSchedule> _QueueSchedule;
        /// <summary>
        /// Points at another row of the same table through RolloverQueueID, so one Queue instance
        /// can reference a second one.
        /// </summary>
        private EntityRef<Queue> _RolloverQueue;
        /// <summary>
        /// Four separate references to VirtualAgent rows. They are told apart only by their key
        /// columns and association names, so each needs its own EntityRef.
        /// </summary>
        private EntityRef<VirtualAgent> _PreVA;
        private EntityRef<VirtualAgent> _PostVA;
        private EntityRef<VirtualAgent> _ConvVA;
        private EntityRef<VirtualAgent> _AgentConnectedVA;
        /// <summary>
        /// Single dependent rows whose key is this queue's QueueID; the queue itself holds no
        /// foreign key column for them.
        /// </summary>
        private EntityRef<WebClientJoin> _WebClientJoin;
        private EntityRef<QueueTeamChannel> _QueueTeamChannels;
        /// <summary>
        /// One-to-many child collections. They are never replaced after construction, because the
        /// setters below call Assign on the existing instances.
        /// </summary>
        private EntitySet<QueueExpert> _QueueExperts;
        private EntitySet<QueueBot> _QueueBots;
        private EntitySet<QueueAgentDisability> _QueueAgentDisabilities;
        private EntitySet<QueueBestMatchJoin> _QueueBestMatchJoins;
        private EntitySet<QueueTextResourceValue> _QueueTextResourceValues;
        private EntitySet<AlertTemplate> _AlertTemplates;
        private EntitySet<SessionTag> _SessionTags;
        private EntitySet<StandardReply> _StandardReplies;
        private EntitySet<Suggestion> _Suggestions;
        /// <summary>
        /// Three sets of the same Session type, each matched on a different column of Session.
        /// </summary>
        private EntitySet<Session> _Sessions;
        private EntitySet<Session> _TransferedFromSessions;
        private EntitySet<Session> _TransferedToSessions;

        public Queue()
        {
            // Each set gets an add callback that sets the child's back reference to this queue and
            // a remove callback that sets it to null. For example, adding a QueueExpert to
            // QueueExperts assigns that QueueExpert's Queue with no second call.
            _QueueExperts = new EntitySet<QueueExpert>(e => e.Queue = this, e => e.Queue = null);
            _QueueBots = new EntitySet<QueueBot>(e => e.Queue = this, e => e.Queue = null);
            _QueueAgentDisabilities = new EntitySet<QueueAgentDisability>(e => e.Queue = this, e => e.Queue = null);
            _QueueBestMatchJoins = new EntitySet<QueueBestMatchJoin>(e => e.Queue = this, e => e.Queue = null);
            _QueueTextResourceValues = new EntitySet<QueueTextResourceValue>(e => e.Queue = this, e => e.Queue = null);
            _AlertTemplates = new EntitySet<AlertTemplate>(e => e.Queue = this, e => e.Queue = null);
            _SessionTags = new EntitySet<SessionTag>(e => e.Queue = this, e => e.Queue = null);
            _StandardReplies = new EntitySet<StandardReply>(e => e.Queue = this, e => e.Queue = null);
            _Suggestions = new EntitySet<Suggestion>(e => e.Queue = this, e => e.Queue = null);
            _Sessions = new EntitySet<Session>(e => e.Queue = this, e => e.Queue = null);
            // The transfer sets assign TransferedFromQueue or TransferedToQueue instead of Queue,
            // so these callbacks leave a session's Queue link unchanged.
            _TransferedFromSessions = new EntitySet<Session>(e => e.TransferedFromQueue = this, e => e.TransferedFromQueue = null);
            _TransferedToSessions = new EntitySet<Session>(e => e.TransferedToQueue = this, e => e.TransferedToQueue = null);
        }

        /// <summary>
        /// Identity key generated by the database. AutoSync.OnInsert reads it back after insert, so
        /// a new queue holds 0 here until SubmitChanges runs.
        /// </summary>
        [Column(IsPrimaryKey = true, IsDbGenerated = true, AutoSync = AutoSync.OnInsert, DbType = "Int NOT NULL IDENTITY")]
        public int QueueID { get; set; }

        [Column(DbType = "NVarChar(250) NOT NULL", CanBeNull = false)]
        public string Name { get; set; }

        [Column(DbType = "NVarChar(MAX)")]
        public string Description { get; set; }

        /// <summary>
        /// ChannelsID, CreatorID and QueueModesID have reference properties below, and clearing one
        /// of those references writes 0. LanguageID and NotificationID are plain required columns
        /// with no association in this class.
        /// </summary>
        [Column(DbType = "Int NOT NULL")]
        public int ChannelsID { get; set; }

        [Column(DbType = "Int NOT NULL")]
        public int CreatorID { get; set; }

        /// <summary>
        /// Nullable keys: clearing Organization or License writes null rather than 0, because those
        /// setters use default(int?).
        /// </summary>
        [Column(DbType = "Int")]
        public int? OrganizationID { get; set; }

        [Column(DbType = "Int")]
        public int? LicenseID { get; set; }

        [Column(DbType = "Int NOT NULL")]
        public int LanguageID { get; set; }

        [Column(DbType = "Int NOT NULL")]
        public int NotificationID { get; set; }

        [Column(DbType = "Int NOT NULL")]
        public int QueueModesID { get; set; }

        /// <summary>
        /// ScheduleID pairs with QueueSchedule, RolloverQueueID with RolloverQueue, and the four VA
        /// IDs with PreVA, PostVA, ConvVA and AgentConnectedVA.
        /// </summary>
        [Column(DbType = "Int")]
        public int? ScheduleID { get; set; }

        [Column(DbType = "Int")]
        public int? RolloverQueueID { get; set; }

        [Column(DbType = "Int")]
        public int? PreVAID { get; set; }

        [Column(DbType = "Int")]
        public int? PostVAID { get; set; }

        [Column(DbType = "Int")]
        public int? ConvVAID { get; set; }

        [Column(DbType = "Int")]
        public int? AgentConnectedVAID { get; set; }

        /// <summary>
        /// The columns from here on are settings with no association. The nullable ones, such as
        /// AcceptTimeout, SeekerNotificationInterval, SeekerTimeOut and the Target values, can stay
        /// unset. Each Bit NOT NULL and Int NOT NULL column always receives a value, which is the
        /// CLR default when it was never assigned.
        /// </summary>
        [Column(DbType = "Int")]
        public int? AcceptTimeout { get; set; }

        [Column(DbType = "Bit NOT NULL")]
        public bool AlwaysOn { get; set; }

        [Column(DbType = "Bit NOT NULL")]
        public bool AllowAgentDisable { get; set; }

        [Column(DbType = "Bit NOT NULL")]
        public bool AllowAgentsToDisable { get; set; }

        /// <summary>
        /// Mode and flag columns such as AutoDeflectionMode, RoutingOptions, RoutingStrategy and
        /// TextAnalyticsFlags are stored as raw ints; this class gives them no enum type and no
        /// range check.
        /// </summary>
        [Column(DbType = "Int NOT NULL")]
        public int AutoDeflectionMode { get; set; }

        [Column(DbType = "Int NOT NULL")]
        public int BestMatchMenuTimeout { get; set; }

        [Column(DbType = "NVarChar(250)")]
        public string BotInactivityAction { get; set; }

        [Column(DbType = "Int NOT NULL")]
        public int BotInactivityTimeoutSeconds { get; set; }

        [Column(DbType = "NVarChar(500)")]
        public string DefaultServiceUrl { get; set; }

        [Column(DbType = "Bit NOT NULL")]
        public bool EnableCWE { get; set; }

        [Column(DbType = "Bit NOT NULL")]
        public bool EnableChatTranscripts { get; set; }

        [Column(DbType = "NVarChar(500)")]
        public string ExpertUrl { get; set; }

        /// <summary>
        /// Time settings such as FailedAlertRetrySeconds and MaxExpiredAlertMinutes are plain ints,
        /// and this class does not bound them.
        /// </summary>
        [Column(DbType = "Int NOT NULL")]
        public int FailedAlertRetrySeconds { get; set; }

        [Column(DbType = "Bit NOT NULL")]
        public bool FifoRouting { get; set; }

        [Column(DbType = "Bit NOT NULL")]
        public bool IsArchived { get; set; }

        [Column(DbType = "Bit NOT NULL")]
        public bool IsEnabled { get; set; }

        [Column(DbType = "Int NOT NULL")]
        public int LandingPageClients { get; set; }

        [Column(DbType = "Int NOT NULL")]
        public int LandingPageRoutingTagDisplay { get; set; }

        [Column(DbType = "Int NOT NULL")]
        public int MaxExpiredAlertMinutes { get; set; }

        [Column(DbType = "Bit NOT NULL")]
        public bool PublishedPublicly { get; set; }

        [Column(DbType = "NVarChar(250)")]
        public string QueueEmail { get; set; }

        [Column(DbType = "Int NOT NULL")]
        public int RoutingOptions { get; set; }

        [Column(DbType = "Int NOT NULL")]
        public int RoutingStrategy { get; set; }

        [Column(DbType = "Int")]
        public int? SeekerNotificationInterval { get; set; }

        [Column(DbType = "Int")]
        public int? SeekerTimeOut { get; set; }

        [Column(DbType = "Bit NOT NULL")]
        public bool SendChatTranscriptsByDefault { get; set; }

        [Column(DbType = "Bit NOT NULL")]
        public bool SendEmailOnExpiration { get; set; }

        [Column(DbType = "Bit NOT NULL")]
        public bool SendEmailOnTimeout { get; set; }

        /// <summary>
        /// The timeout email body, recipients and subject are stored as free text and are not
        /// validated here.
        /// </summary>
        [Column(DbType = "NVarChar(MAX)")]
        public string SendEmailOnTimeoutBody { get; set; }

        [Column(DbType = "NVarChar(MAX)")]
        public string SendEmailOnTimeoutRecipients { get; set; }

        [Column(DbType = "NVarChar(500)")]
        public string SendEmailOnTimeoutSubject { get; set; }

        [Column(DbType = "Bit NOT NULL")]
        public bool ShowBestMatchMenu_LyncClient { get; set; }

        [Column(DbType = "Bit NOT NULL")]
        public bool ShowBestMatchMenu_WebClient { get; set; }

        [Column(DbType = "Bit NOT NULL")]
        public bool ShowUnTaggedSuggestionsPublicly { get; set; }

        [Column(DbType = "Bit NOT NULL")]
        public bool SortSuggestionsByUpVotes { get; set; }

        [Column(DbType = "Int NOT NULL")]
        public int SuggestionsViewMode { get; set; }

        [Column(DbType = "Int")]
        public int? TargetASA { get; set; }

        [Column(DbType = "Int")]
        public int? TargetChatDuration { get; set; }

        [Column(DbType = "Int")]
        public int? TargetConcurrent { get; set; }

        [Column(DbType = "Int NOT NULL")]
        public int TeamsAppTabs { get; set; }

        [Column(DbType = "Int NOT NULL")]
        public int TextAnalyticsFlags { get; set; }

        [Column(DbType = "Bit NOT NULL")]
        public bool UseQueueEmailAddress { get; set; }

        [Column(DbType = "Bit NOT NULL")]
        public bool WhiteListEnabled { get; set; }

        /// <summary>
        /// Two-sided setter: keeps this reference, the old and new Channel's Queues collections and
        /// ChannelsID in agreement.
        /// </summary>
        [Association(Name = "Channel_Queue", Storage = "_Channel", ThisKey = "ChannelsID", OtherKey = "ChannelID", IsForeignKey = true)]
        public Channel Channel
        {
            get { return _Channel.Entity; }
            set
            {
                var previous = _Channel.Entity;
                // Returns when the same channel is assigned again after a value was loaded or set.
                // This guard also ends any re-entry that Queues.Add or Queues.Remove triggers
                // through a callback.
                if (previous == value && _Channel.HasLoadedOrAssignedValue)
                    return;
                // The reference is cleared before Remove, so a callback that assigns null back
                // here sees null already stored and returns instead of recursing.
                _Channel.Entity = null;
                if (previous != null)
                    previous.Queues.Remove(this);
                _Channel.Entity = value;
                if (value != null)
                    value.Queues.Add(this);
                // Example: assigning a Channel whose ChannelID is 7 gives ChannelsID 7, and
                // assigning null gives ChannelsID 0, because the column is not nullable.
                ChannelsID = value != null ? value.ChannelID : default(int);
            }
        }

        /// <summary>
        /// One-sided: only this reference and CreatorID change, and no collection on Expert is
        /// touched. Assigning null writes CreatorID 0.
        /// </summary>
        [Association(Name = "Expert_Queue", Storage = "_Expert", ThisKey = "CreatorID", OtherKey = "ExpertID", IsForeignKey = true)]
        public Expert Expert
        {
            get { return _Expert.Entity; }
            set
            {
                if (_Expert.Entity == value && _Expert.HasLoadedOrAssignedValue)
                    return;
                _Expert.Entity = value;
                CreatorID = value != null ? value.ExpertID : default(int);
            }
        }

        /// <summary>
        /// Same pattern as Channel. License's Queues set assigns License = this on add and License
        /// = null on remove. By the time Add or Remove re-enters this setter, the reference already
        /// holds that value, so the guard returns.
        /// </summary>
        [Association(Name = "License_Queue", Storage = "_License", ThisKey = "LicenseID", OtherKey = "LicenseID", IsForeignKey = true)]
        public License License
        {
            get { return _License.Entity; }
            set
            {
                var previous = _License.Entity;
                if (previous == value && _License.HasLoadedOrAssignedValue)
                    return;
                _License.Entity = null;
                if (previous != null)
                    previous.Queues.Remove(this);
                _License.Entity = value;
                if (value != null)
                    value.Queues.Add(this);
                // Clearing the reference gives LicenseID null, not 0.
                LicenseID = value != null ? value.LicenseID : default(int?);
            }
        }

        /// <summary>
        /// One-sided. Assigning null stores null in OrganizationID.
        /// </summary>
        [Association(Name = "Organization_Queue", Storage = "_Organization", ThisKey = "OrganizationID", OtherKey = "OrganizationID", IsForeignKey = true)]
        public Organization Organization
        {
            get { return _Organization.Entity; }
            set
            {
                if (_Organization.Entity == value && _Organization.HasLoadedOrAssignedValue)
                    return;
                _Organization.Entity = value;
                OrganizationID = value != null ? value.OrganizationID : default(int?);
            }
        }

        /// <summary>
        /// One-sided. Assigning null stores QueueModesID 0.
        /// </summary>
        [Association(Name = "QueueMode_Queue", Storage = "_QueueMode", ThisKey = "QueueModesID", OtherKey = "QueueModesID", IsForeignKey = true)]
        public QueueMode QueueMode
        {
            get { return _QueueMode.Entity; }
            set
            {
                if (_QueueMode.Entity == value && _QueueMode.HasLoadedOrAssignedValue)
                    return;
                _QueueMode.Entity = value;
                QueueModesID = value != null ? value.QueueModesID : default(int);
            }
        }

        /// <summary>
        /// ScheduleID on this side is matched against QueueScheduleID on QueueSchedule; the member
        /// names differ.
        /// </summary>
        [Association(Name = "QueueSchedule_Queue", Storage = "_QueueSchedule", ThisKey = "ScheduleID", OtherKey = "QueueScheduleID", IsForeignKey = true)]
        public QueueSchedule QueueSchedule
        {
            get { return _QueueSchedule.Entity; }
            set
            {
                if (_QueueSchedule.Entity == value && _QueueSchedule.HasLoadedOrAssignedValue)
                    return;
                _QueueSchedule.Entity = value;
                ScheduleID = value != null ? value.QueueScheduleID : default(int?);
            }
        }

        /// <summary>
        /// Self-reference through RolloverQueueID. The setter changes only this side, so the target
        /// queue gains no collection entry.
        /// </summary>
        [Association(Name = "Queue_Queue", Storage = "_RolloverQueue", ThisKey = "RolloverQueueID", OtherKey = "QueueID", IsForeignKey = true)]
        public Queue RolloverQueue
        {
            get { return _RolloverQueue.Entity; }
            set
            {
                if (_RolloverQueue.Entity == value && _RolloverQueue.HasLoadedOrAssignedValue)
                    return;
                _RolloverQueue.Entity = value;
                RolloverQueueID = value != null ? value.QueueID : default(int?);
            }
        }

        /// <summary>
        /// The four VirtualAgent setters share one pattern: each is one-sided and copies the
        /// agent's ID, or null, into its own column. The association names VirtualAgent_Queue to
        /// VirtualAgent_Queue3 keep the four mappings apart.
        /// </summary>
        [Association(Name = "VirtualAgent_Queue", Storage = "_PreVA", ThisKey = "PreVAID", OtherKey = "ID", IsForeignKey = true)]
        public VirtualAgent PreVA
        {
            get { return _PreVA.Entity; }
            set
            {
                if (_PreVA.Entity == value && _PreVA.HasLoadedOrAssignedValue)
                    return;
                _PreVA.Entity = value;
                PreVAID = value != null ? value.ID : default(int?);
            }
        }

        [Association(Name = "VirtualAgent_Queue1", Storage = "_PostVA", ThisKey = "PostVAID", OtherKey = "ID", IsForeignKey = true)]
        public VirtualAgent PostVA
        {
            get { return _PostVA.Entity; }
            set
            {
                if (_PostVA.Entity == value && _PostVA.HasLoadedOrAssignedValue)
                    return;
                _PostVA.Entity = value;
                PostVAID = value != null ? value.ID : default(int?);
            }
        }

        [Association(Name = "VirtualAgent_Queue2", Storage = "_ConvVA", ThisKey = "ConvVAID", OtherKey = "ID", IsForeignKey = true)]
        public VirtualAgent ConvVA
        {
            get { return _ConvVA.Entity; }
            set
            {
                if (_ConvVA.Entity == value && _ConvVA.HasLoadedOrAssignedValue)
                    return;
                _ConvVA.Entity = value;
                ConvVAID = value != null ? value.ID : default(int?);
            }
        }

        [Association(Name = "VirtualAgent_Queue3", Storage = "_AgentConnectedVA", ThisKey = "AgentConnectedVAID", OtherKey = "ID", IsForeignKey = true)]
        public VirtualAgent AgentConnectedVA
        {
            get { return _AgentConnectedVA.Entity; }
            set
            {
                if (_AgentConnectedVA.Entity == value && _AgentConnectedVA.HasLoadedOrAssignedValue)
                    return;
                _AgentConnectedVA.Entity = value;
                AgentConnectedVAID = value != null ? value.ID : default(int?);
            }
        }

        /// <summary>
        /// Inverse side of a one-to-one link, so there is no IsForeignKey and no key column is
        /// written here; the join row holds QueueID. The setter detaches the old join by setting
        /// its Queue to null and attaches the new one by setting its Queue to this.
        /// </summary>
        [Association(Name = "Queue_WebClientJoin", Storage = "_WebClientJoin", ThisKey = "QueueID", OtherKey = "QueueID")]
        public WebClientJoin WebClientJoin
        {
            get { return _WebClientJoin.Entity; }
            set
            {
                var previous = _WebClientJoin.Entity;
                if (previous == value && _WebClientJoin.HasLoadedOrAssignedValue)
                    return;
                // The reference is cleared first, so if previous.Queue = null calls back into this
                // setter, the guard sees null and returns.
                _WebClientJoin.Entity = null;
                if (previous != null)
                    previous.Queue = null;
                _WebClientJoin.Entity = value;
                if (value != null)
                    value.Queue = this;
            }
        }

        /// <summary>
        /// Same pattern as WebClientJoin despite the plural name: it holds one QueueTeamChannel,
        /// matched on that type's QueueId member.
        /// </summary>
        [Association(Name = "Queue_QueueTeamChannel", Storage = "_QueueTeamChannels", ThisKey = "QueueID", OtherKey = "QueueId")]
        public QueueTeamChannel QueueTeamChannels
        {
            get { return _QueueTeamChannels.Entity; }
            set
            {
                var previous = _QueueTeamChannels.Entity;
                if (previous == value && _QueueTeamChannels.HasLoadedOrAssignedValue)
                    return;
                _QueueTeamChannels.Entity = null;
                if (previous != null)
                    previous.Queue = null;
                _QueueTeamChannels.Entity = value;
                if (value != null)
                    value.Queue = this;
            }
        }

        /// <summary>
        /// Collection setters call Assign, which replaces the contents of the existing EntitySet
        /// rather than the instance, so the callbacks set in the constructor stay attached.
        /// </summary>
        [Association(Name = "Queue_QueueExpert", Storage = "_QueueExperts", ThisKey = "QueueID", OtherKey = "QueueID")]
        public EntitySet<QueueExpert> QueueExperts
        {
            get { return _QueueExperts; }
            set { _QueueExperts.Assign(value); }
        }

        /// <summary>
        /// OtherKey names QueueBot's member QueueId; the key strings are resolved against the
        /// members of the other type.
        /// </summary>
        [Association(Name = "Queue_QueueBot", Storage = "_QueueBots", ThisKey = "QueueID", OtherKey = "QueueId")]
        public EntitySet<QueueBot> QueueBots
        {
            get { return _QueueBots; }
            set { _QueueBots.Assign(value); }
        }

        [Association(Name = "Queue_QueueAgentDisability", Storage = "_QueueAgentDisabilities", ThisKey = "QueueID", OtherKey = "QueueID")]
        public EntitySet<QueueAgentDisability> QueueAgentDisabilities
        {
            get { return _QueueAgentDisabilities; }
            set { _QueueAgentDisabilities.Assign(value); }
        }

        [Association(Name = "Queue_QueueBestMatchJoin", Storage = "_QueueBestMatchJoins", ThisKey = "QueueID", OtherKey = "QueueID")]
        public EntitySet<QueueBestMatchJoin> QueueBestMatchJoins
        {
            get { return _QueueBestMatchJoins; }
            set { _QueueBestMatchJoins.Assign(value); }
        }

        [Association(Name = "Queue_QueueTextResourceValue", Storage = "_QueueTextResourceValues", ThisKey = "QueueID", OtherKey = "QueueId")]
        public EntitySet<QueueTextResourceValue> QueueTextResourceValues
        {
            get { return _QueueTextResourceValues; }
            set { _QueueTextResourceValues.Assign(value); }
        }

        [Association(Name = "Queue_AlertTemplate", Storage = "_AlertTemplates", ThisKey = "QueueID", OtherKey = "QueueID")]
        public EntitySet<AlertTemplate> AlertTemplates
        {
            get { return _AlertTemplates; }
            set { _AlertTemplates.Assign(value); }
        }

        [Association(Name = "Queue_SessionTag", Storage = "_SessionTags", ThisKey = "QueueID", OtherKey = "QueueID")]
        public EntitySet<SessionTag> SessionTags
        {
            get { return _SessionTags; }
            set { _SessionTags.Assign(value); }
        }

        [Association(Name = "Queue_StandardReply", Storage = "_StandardReplies", ThisKey = "QueueID", OtherKey = "QueueID")]
        public EntitySet<StandardReply> StandardReplies
        {
            get { return _StandardReplies; }
            set { _StandardReplies.Assign(value); }
        }

        [Association(Name = "Queue_Suggestion", Storage = "_Suggestions", ThisKey = "QueueID", OtherKey = "QueueID")]
        public EntitySet<Suggestion> Suggestions
        {
            get { return _Suggestions; }
            set { _Suggestions.Assign(value); }
        }

        [Association(Name = "Queue_Session", Storage = "_Sessions", ThisKey = "QueueID", OtherKey = "QueueID")]
        public EntitySet<Session> Sessions
        {
            get { return _Sessions; }
            set { _Sessions.Assign(value); }
        }

        /// <summary>
        /// The same Session can sit in Sessions, TransferedFromSessions and TransferedToSessions at
        /// once when its QueueID and transfer columns all point at this queue.
        /// </summary>
        [Association(Name = "Queue_Session1", Storage = "_TransferedFromSessions", ThisKey = "QueueID", OtherKey = "TransferedFromQueueID")]
        public EntitySet<Session> TransferedFromSessions
        {
            get { return _TransferedFromSessions; }
            set { _TransferedFromSessions.Assign(value); }
        }

        [Association(Name = "Queue_Session2", Storage = "_TransferedToSessions", ThisKey = "QueueID", OtherKey = "TransferedToQueueID")]
        public EntitySet<Session> TransferedToSessions
        {
            get { return _TransferedToSessions; }
            set { _TransferedToSessions.Assign(value); }
        }
    }
}
