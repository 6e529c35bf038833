/*
 * Defines the LINQ to SQL context: a DataContext subclass that reads the table and column mapping
 * from the attributes on the entity classes and exposes one typed Table property per mapped
 * entity. Queries built on these properties are translated to SQL against the connection given to
 * the constructor. The context holds inserts, deletes and changes to tracked entities until
 * SubmitChanges runs.
 */
using System.Data.Linq;
using System.Data.Linq.Mapping;

namespace DataLayer.Data
{
    /// <summary>LINQ to SQL context of the Chime database (tables in create.sql).</summary>
    public partial class QMLyncDataContext : DataContext
    {
        /// <summary>
        /// Static, so every instance shares one AttributeMappingSource. It builds the mapping from
        /// the attributes once and reuses it, instead of reading them again for each new context.
        /// </summary>
        private static readonly MappingSource mappingSource = new AttributeMappingSource();

        /// <summary>
        /// The string is passed straight to DataContext, which accepts a connection string, a
        /// server name or a database file path.
        /// </summary>
        public QMLyncDataContext(string connection)
            : base(connection, mappingSource)
        {
        }

        /// <summary>
        /// Each property calls GetTable for its entity type on every access. That type needs a
        /// Table attribute for the mapping to resolve.
        /// </summary>
        public Table<AliasDispatcher> AliasDispatchers => GetTable<AliasDispatcher>();
        public Table<BestMatch> BestMatches => GetTable<BestMatch>();
        public Table<BestMatchJoin> BestMatchJoins => GetTable<BestMatchJoin>();
        public Table<BotRegistry> BotRegistries => GetTable<BotRegistry>();
        public Table<BotSessionDeflection> BotSessionDeflections => GetTable<BotSessionDeflection>();
        public Table<Channel> Channels => GetTable<Channel>();
        public Table<ChannelType> ChannelTypes => GetTable<ChannelType>();
        public Table<ChatRoomMessage> ChatRoomMessages => GetTable<ChatRoomMessage>();
        public Table<DispatcherType> DispatcherTypes => GetTable<DispatcherType>();
        public Table<Expert> Experts => GetTable<Expert>();
        /// <summary>
        /// UpdateHistory is the one property named the same as its entity type rather than as a
        /// plural.
        /// </summary>
        public Table<UpdateHistory> UpdateHistory => GetTable<UpdateHistory>();
        public Table<Interview> Interviews => GetTable<Interview>();
        public Table<InterviewNode> InterviewNodes => GetTable<InterviewNode>();
        public Table<Language> Languages => GetTable<Language>();
        public Table<License> Licenses => GetTable<License>();
        public Table<Message> Messages => GetTable<Message>();
        public Table<Notification> Notifications => GetTable<Notification>();
        public Table<Organization> Organizations => GetTable<Organization>();
        public Table<Outage> Outages => GetTable<Outage>();
        public Table<QnAKnowledgeBase> QnAKnowledgeBases => GetTable<QnAKnowledgeBase>();
        public Table<Question> Questions => GetTable<Question>();
        public Table<Queue> Queues => GetTable<Queue>();
        public Table<QueueAgentAvailability> QueueAgentAvailabilities => GetTable<QueueAgentAvailability>();
        public Table<QueueAgentAvailabilityArchive> QueueAgentAvailabilityArchives => GetTable<QueueAgentAvailabilityArchive>();
        public Table<QueueAgentDisability> QueueAgentDisabilities => GetTable<QueueAgentDisability>();
        public Table<QueueAvailability> QueueAvailabilities => GetTable<QueueAvailability>();
        public Table<QueueBestMatchJoin> QueueBestMatchJoins => GetTable<QueueBestMatchJoin>();
        public Table<QueueBot> QueueBots => GetTable<QueueBot>();
        /// <summary>
        /// QueueExperts here is the whole table. Queue.QueueExperts and Expert.QueueExperts are the
        /// per-row subsets of it.
        /// </summary>
        public Table<QueueExpert> QueueExperts => GetTable<QueueExpert>();
        public Table<QueueKnowledgeBaseJoin> QueueKnowledgeBaseJoins => GetTable<QueueKnowledgeBaseJoin>();
        public Table<QueueWhitelistAlertGroup> QueueWhitelistAlertGroups => GetTable<QueueWhitelistAlertGroup>();
        public Table<ReportMetric> ReportMetrics => GetTable<ReportMetric>();
        public Table<Seeker> Seekers => GetTable<Seeker>();
        public Table<Session> Sessions => GetTable<Session>();
        public Table<SessionComment> SessionComments => GetTable<SessionComment>();
        public Table<SessionExpert> SessionExperts => GetTable<SessionExpert>();
        public Table<SessionTag> SessionTags => GetTable<SessionTag>();
        public Table<SessionTagJoin> SessionTagJoins => GetTable<SessionTagJoin>();
        public Table<StandardReply> StandardReplies => GetTable<StandardReply>();
        public Table<StandardReplyType> StandardReplyTypes => GetTable<StandardReplyType>();
        public Table<Suggestion> Suggestions => GetTable<Suggestion>();
        public Table<SuggestionBestMatchJoin> SuggestionBestMatchJoins => GetTable<SuggestionBestMatchJoin>();
        public Table<TextResourceSet> TextResourceSets => GetTable<TextResourceSet>();
        public Table<UploadedFile> UploadedFiles => GetTable<UploadedFile>();
        public Table<VirtualAgent> VirtualAgents => GetTable<VirtualAgent>();
        public Table<WebClient> WebClients => GetTable<WebClient>();
        public Table<WebClientJoin> WebClientJoins => GetTable<WebClientJoin>();
    }
}
