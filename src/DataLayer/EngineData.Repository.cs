/*
 * Exposes one process-wide IEngineData, built on first use from the configured data source type;
 * SQL is the only supported type and yields the nested SqlEngineData. Each public SqlEngineData
 * method opens its own context through DataExtensions.GetContext and disposes it before returning,
 * so callers get fully built lists, records or scalars rather than live queries. The methods read
 * queues, experts, queue memberships and the availability or disability history, and also write
 * bot deflection results. Lookups that need a queue or expert either throw ArgumentException when
 * it is missing or fall back to a default value. Table row counting tries three strategies in
 * turn, each on the same context.
 */
using DataLayer.Data;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using LinqKit;
using System.Data;
using System.Data.SqlClient;
using DataLayer.DTOs;
using DataLayer.DTOs.Queue;

namespace DataLayer
{
    using Chime.Enums;

    /// <summary>
    /// Has only a protected constructor, so callers reach the data layer through the static
    /// Instance property.
    /// </summary>
    public abstract class EngineData
    {
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Read only inside the Lazy factory, so its value at the first Instance access fixes the
        /// implementation for the life of the process.
        /// </summary>
        private static DataSourceType _dataSourceType = DataSourceType.SQL;

        /// <summary>
        /// The Lazy&lt;T&gt;(Func&lt;T&gt;) constructor uses ExecutionAndPublication mode, so the
        /// factory runs at most once even under concurrent access. A factory exception is cached
        /// and rethrown on later accesses.
        /// </summary>
        private static readonly Lazy<IEngineData> Lazy = new Lazy<IEngineData>(() =>
        {
            switch (_dataSourceType)
            {
                case DataSourceType.SQL:
                    return new SqlEngineData();
                default:
                    // NotSupportedException is not one of the types Instance catches, so it
                    // propagates to the caller.
                    throw new NotSupportedException("EngineData._dataSourceType = " + _dataSourceType);
            }
        });

        protected EngineData()
        {
        }

        /// <summary>
        /// Returns the shared instance, or null after logging when Lazy.Value throws
        /// MemberAccessException or InvalidOperationException. Callers must handle the null.
        /// </summary>
        public static IEngineData Instance
        {
            get
            {
                try
                {
                    return Lazy.Value;
                }
                catch (MemberAccessException ex)
                {
                    Log.Error("Exception in " + ex.TargetSite.Name, ex);
                }
                catch (InvalidOperationException ex)
                {
                    Log.Error("Exception in " + ex.TargetSite.Name, ex);
                }

                return null;
            }
        }

        #region SqlEngineData Class

        /// <summary>
        /// Private, so it can only be reached through Instance; it serves both the engine and
        /// expert pool contracts with one object.
        /// </summary>
        private class SqlEngineData : IEngineData, IExpertPoolData
        {
            #region IExpertPoolData

            /// <summary>
            /// Keeps admins who are not archived and drops null or empty emails in memory after the
            /// query. The result is empty when no admin has an email.
            /// </summary>
            public List<string> GetActiveAdministratorEmailAddresses()
            {
                var list = new List<string>();
                using (var db = Data.DataExtensions.GetContext())
                {
                    var adminEmails = db.Experts.Where(e => e.IsAdmin && !e.IsArchived).Select(e => e.Email).ToList();
                    list.AddRange(adminEmails.Where(adminEmail => !string.IsNullOrEmpty(adminEmail)));
                }

                return list;
            }

            /// <summary>
            /// Throws ArgumentException when the id matches no queue. The text values are copied
            /// with ToList while the context is still open, so the returned resource does not
            /// depend on the disposed context.
            /// </summary>
            public QueueTextResource GetTextResource(int queueId)
            {
                using (var db = Data.DataExtensions.GetContext())
                {
                    var queue = db.Queues.FirstOrDefault(q => q.QueueID == queueId);
                    if (queue == null)
                    {
                        throw new ArgumentException(string.Format("No queue with id {0}", queueId), "queueId");
                    }

                    var values = queue.QueueTextResourceValues.ToList();
                    return new QueueTextResource(queue.QueueID, values);
                }
            }

            /// <summary>
            /// Same as the id overload but finds the queue through its channel URI; if several
            /// queues share that URI, the first one returned is used.
            /// </summary>
            public QueueTextResource GetTextResource(string queueUri)
            {
                using (var db = Data.DataExtensions.GetContext())
                {
                    var queue = db.Queues.FirstOrDefault(q => q.Channel.URI == queueUri);
                    if (queue == null)
                    {
                        throw new ArgumentException("No queue with uri " + queueUri, "queueUri");
                    }

                    var values = queue.QueueTextResourceValues.ToList();
                    return new QueueTextResource(queue.QueueID, values);
                }
            }

            /// <summary>
            /// Checks run in a fixed order and the first match wins: a missing or disabled queue,
            /// or no non-archived membership, gives NOT_AVAILABLE; DisabledAtStart gives
            /// DISABLED_AT_START; then the latest disability record, then the latest availability
            /// record. For example, a member whose newest disability row has BecameAvailable=true
            /// and whose newest availability row has BecameAvailable=true gets EXPERT_AVAILABLE.
            /// </summary>
            public int GetExpertAvailabilityInQueue(int expertID, int queueId)
            {
                using (var db = Data.DataExtensions.GetContext())
                {
                    var queue = db.Queues.FirstOrDefault(q => q.QueueID == queueId);
                    if (queue == null || !queue.IsEnabled)
                    {
                        return (int)ExpertAvailabilityStates.EXPERT_NOT_AVAILABLE;
                    }

                    var queueExpert = db.QueueExperts.FirstOrDefault(qe => qe.ExpertID == expertID && qe.QueueID == queueId && !qe.IsArchived);
                    if (queueExpert == null)
                    {
                        return (int)ExpertAvailabilityStates.EXPERT_NOT_AVAILABLE;
                    }

                    if (queueExpert.DisabledAtStart)
                    {
                        return (int)ExpertAvailabilityStates.EXPERT_DISABLED_AT_START;
                    }

                    // Only the newest disability row by Timestamp matters; an older row saying
                    // disabled is overridden by a newer one saying available.
                    var lastQAD = db.QueueAgentDisabilities.Where(qad => (qad.ExpertID == expertID) && (qad.QueueID == queueId)).OrderByDescending(qad => qad.Timestamp).FirstOrDefault();
                    if ((lastQAD != null) && !lastQAD.BecameAvailable)
                    {
                        return (int)ExpertAvailabilityStates.EXPERT_DISABLED;
                    }

                    var lastQAA = db.QueueAgentAvailabilities.Where(qaa => (qaa.ExpertID == expertID) && (qaa.QueueID == queueId)).OrderByDescending(qaa => qaa.Timestamp).FirstOrDefault();
                    // With no availability history at all, the expert is treated as not available
                    // rather than available.
                    if (lastQAA != null)
                    {
                        if (lastQAA.BecameAvailable)
                        {
                            return (int) ExpertAvailabilityStates.EXPERT_AVAILABLE;
                        }

                        return (int)ExpertAvailabilityStates.EXPERT_NOT_AVAILABLE;
                    }

                    return (int) ExpertAvailabilityStates.EXPERT_NOT_AVAILABLE;
                }
            }

            /// <summary>
            /// Falls back to 10 both when no queue has this channel URI and when the queue's
            /// interval column is null.
            /// </summary>
            public int GetSeekerNotificationInterval(string queueUri)
            {
                const int defaultNotificationInterval = 10;
                using (var db = Data.DataExtensions.GetContext())
                {
                    var queue = db.Queues.FirstOrDefault(q => q.Channel.URI == queueUri);
                    if (queue != null)
                    {
                        return queue.SeekerNotificationInterval ?? defaultNotificationInterval;
                    }

                    return defaultNotificationInterval;
                }
            }

            /// <summary>
            /// Tries the catalog query first, then sp_MSforeachtable, then one COUNT(*) per mapped
            /// table, moving on only when the previous strategy returned an empty list. Any
            /// exception that escapes is logged, and a single placeholder row with Count 0 is
            /// returned instead of throwing.
            /// </summary>
            public List<RowCount> GetTableRowCounts()
            {
                using (var db = Data.DataExtensions.GetContext())
                {
                    try
                    {
                        var counts = GetTableCountsFast(db);
                        if (counts.Count == 0)
                        {
                            Log.Debug("Getting table counts with stored procedure");
                            counts = GetTableCountsSP(db);
                        }

                        if (counts.Count == 0)
                        {
                            Log.Debug("Getting table counts with COUNT(*)");
                            counts = GetTableCountsLinq(db);
                        }

                        // The fast query orders by row count and the other strategies do not share
                        // its order, so sorting by name gives callers the same ordering whichever
                        // strategy succeeded.
                        counts = counts.OrderBy(c => c.TableName).ToList();
                        return counts;
                    }
                    catch (Exception ex)
                    {
                        Log.Error("Exception in " + ex.TargetSite.Name, ex);
                        return new List<RowCount> { new RowCount { TableName = "Unable to get database counts", Count = 0 } };
                    }
                }
            }

            /// <summary>
            /// Issues one COUNT(*) per table known to the context mapping. A table whose query
            /// fails is logged and still listed with Count 0, so the result always has one entry
            /// per mapped table.
            /// </summary>
            private static List<RowCount> GetTableCountsLinq(QMLyncDataContext db)
            {
                var tables = db.Mapping.GetTables().Select(t => t.TableName).ToList();
                var list = new List<RowCount>();
                foreach (var table in tables)
                {
                    // The table name comes from the mapping metadata and is placed directly into
                    // the SQL text.
                    var sql = "SELECT COUNT(*) FROM " + table;
                    Log.Debug(sql);
                    int rowCount = 0;
                    try
                    {
                        rowCount = db.ExecuteQuery<int>(sql).FirstOrDefault();
                    }
                    catch (Exception ex)
                    {
                        Log.Warn("Table " + table + ": Exception in " + ex.TargetSite.Name + ": " + ex.Message, ex);
                    }

                    var rowCountElement = new RowCount {Count = rowCount, TableName = table};
                    list.Add(rowCountElement);
                }

                return list;
            }

            /// <summary>
            /// Reads row counts from the sys.tables and sys.partitions catalog views instead of
            /// scanning tables. Restricting index_id to 0 (heap) or 1 (clustered index) counts each
            /// row once, and partitions are summed per schema-qualified table name.
            /// </summary>
            private static List<RowCount> GetTableCountsFast(QMLyncDataContext db)
            {
                try
                {
                    var sql = @"select schema_name(tab.schema_id) + '.' + tab.name as [TableName],
       sum(part.rows) as [Count]
   from sys.tables as tab
        inner join sys.partitions as part
            on tab.object_id = part.object_id
where part.index_id IN (1, 0) -- 0 - table without PK, 1 table with PK
group by schema_name(tab.schema_id) + '.' + tab.name
order by sum(part.rows) desc";

                    return db.ExecuteQuery<RowCount>(sql).ToList();
                }
                catch (Exception ex)
                {
                    // An exception here is logged at Warn level only; the empty list returned
                    // below makes GetTableRowCounts try the next strategy.
                    Log.Warn("Exception in " + ex.TargetSite.Name + ": " + ex.Message, ex);
                }

                return new List<RowCount>();
            }

            /// <summary>
            /// Builds a temp table and fills it through sp_MSforeachtable, which substitutes each
            /// table name for the ? placeholder, and only when that procedure exists. Any exception
            /// is logged and yields an empty list, which sends GetTableRowCounts on to the
            /// per-table COUNT(*) fallback.
            /// </summary>
            private static List<RowCount> GetTableCountsSP(QMLyncDataContext db)
            {
                try
                {
                    var sql =
@"CREATE TABLE #counts
(
    table_name varchar(255),
    row_count int
)

IF EXISTS (select 1 from sys.all_objects where [name] = 'sp_MSforeachtable')
BEGIN
	EXEC sp_MSforeachtable @command1='INSERT #counts (table_name, row_count) SELECT ''?'', COUNT(*) FROM ?'
	SELECT table_name as [TableName], row_count as [Count] FROM #counts ORDER BY table_name, row_count DESC
	DROP TABLE #counts
END";

                    return db.ExecuteQuery<RowCount>(sql).ToList();
                }
                catch (Exception ex)
                {
                    Log.Warn("Exception in " + ex.TargetSite.Name + ": " + ex.Message, ex);
                }

                return new List<RowCount>();
            }

            /// <summary>
            /// Returns false when no queue has this id, because FirstOrDefault on a bool projection
            /// yields the default.
            /// </summary>
            public bool IsAlwaysOn(int queueId)
            {
                using (var db = Data.DataExtensions.GetContext())
                {
                    return db.Queues.Where(q => q.QueueID == queueId).Select(q => q.AlwaysOn).FirstOrDefault();
                }
            }

            /// <summary>
            /// Returns only the requested experts who are non-archived members of the queue; ids
            /// without a membership are silently dropped. IsDisabled comes from each expert's
            /// newest disability record and stays at its default for experts with no record.
            /// </summary>
            public List<QueueRecord.QueueRecordExpert> GetAgentInfo(int queueId, List<int> expertIds)
            {
                using (var db = Data.DataExtensions.GetContext())
                {
                    // Per expert, takes the newest disability row by Timestamp and stores true
                    // when that row did not make the expert available.
                    var disabilityStatuses = db.QueueAgentDisabilities.Where(qad => qad.QueueID == queueId && expertIds.Contains(qad.ExpertID))
                        .GroupBy(qad => qad.ExpertID, (expertId, ds) => new {expertId, becameDisabled = ds.OrderByDescending(d => d.Timestamp).Select(d => !d.BecameAvailable).FirstOrDefault()})
                        .ToDictionary(k => k.expertId, v => v.becameDisabled);

                    var agents = db.QueueExperts
                        .Where(e => e.QueueID == queueId && !e.IsArchived && expertIds.Contains(e.ExpertID))
                        .Select(qe =>
                            new QueueRecord.QueueRecordExpert {
                                Name = qe.Expert.FirstName + " " + qe.Expert.LastName,
                                Uri = qe.Expert.URI,
                                GroupID = qe.GroupID,
                                NoChat = qe.DisabledAtStart,
                                ID = qe.ExpertID,
                                Priority = qe.Priority,
                                Role = qe.IsManager ? AgentRole.Manager : ((qe.ReadOnly ?? false) ? AgentRole.Reviewer : AgentRole.Agent)
                            }).ToList();

                    foreach (var agent in agents)
                    {
                        if (disabilityStatuses.ContainsKey(agent.ID))
                        {
                            agent.IsDisabled = disabilityStatuses[agent.ID];
                        }
                    }

                    return agents;
                }
            }

            /// <summary>
            /// Records a bot session that the bot handled (WasDeflected true). TimestampUtc is the
            /// write time, while StartedTimestampUtc comes from the caller.
            /// </summary>
            public void RecordBotDeflection(int queueID, int sessionID, int botRegistryId, DateTime botSessionStartedUtc)
            {
                using (var db = Data.DataExtensions.GetContext())
                {
                    var botDeflection = new BotSessionDeflection
                    {
                        QueueId = queueID,
                        SessionId = sessionID,
                        DeflectedByBotId = botRegistryId,
                        TimestampUtc = DateTime.UtcNow,
                        StartedTimestampUtc = botSessionStartedUtc,
                        WasDeflected = true
                    };
                    db.BotSessionDeflections.InsertOnSubmit(botDeflection);
                    db.SubmitChanges();
                }
            }

            /// <summary>
            /// Writes the same kind of row as RecordBotDeflection but with WasDeflected false,
            /// marking the bot as having failed to handle the session.
            /// </summary>
            public void RecordBotFailure(int queueID, int sessionID, int botRegistryId, DateTime botSessionStartedUtc)
            {
                using (var db = Data.DataExtensions.GetContext())
                {
                    var botDeflection = new BotSessionDeflection
                    {
                        QueueId = queueID,
                        SessionId = sessionID,
                        DeflectedByBotId = botRegistryId,
                        TimestampUtc = DateTime.UtcNow,
                        StartedTimestampUtc = botSessionStartedUtc,
                        WasDeflected = false
                    };
                    db.BotSessionDeflections.InsertOnSubmit(botDeflection);
                    db.SubmitChanges();
                }
            }

            /// <summary>
            /// True when no stored session already uses this GUID, which lets a caller check a new
            /// GUID before using it.
            /// </summary>
            public bool IsSessionGuidFree(string guid)
            {
                using (var db = Data.DataExtensions.GetContext())
                {
                    return !db.Sessions.Any(s => s.SessionsGUID == guid);
                }
            }

            /// <summary>
            /// Builds a record for every non-archived expert, adding the number of sessions they
            /// took part in since local midnight and their best-match tag texts. Experts with no
            /// sessions or no tags keep the record's defaults.
            /// </summary>
            public List<ExpertRecord> GetActiveExperts()
            {
                using (var db = Data.DataExtensions.GetContext())
                {
                    var experts = db.Experts.Where(e => !e.IsArchived);
                    // Local midnight is converted to UTC before comparing with Timestamp; for
                    // example, on a server at UTC+2 the window starts at 22:00 UTC on the previous
                    // day.
                    var todaysDate = DateTime.Now.Date.ToUniversalTime();
                    var sessionCounts = db.SessionExperts.Where(se => se.Timestamp >= todaysDate)
                        .GroupBy(se => se.ExpertID, (expertId, ses) => new {expertId, count = ses.Count(se => se.Participated)}).ToDictionary(k => k.expertId, v => v.count);

                    // Tags are gathered for all experts, archived or not, but only entries for the
                    // active experts loaded above are used.
                    var tags = db.BestMatchJoins.GroupBy(bmj => bmj.ExpertID, (expertId, bmj) => new { expertId, tags = bmj.Select(bm => bm.BestMatch.Text).ToList() }).ToDictionary(k => k.expertId, v => v.tags);

                    var agents = experts.Select(e => new ExpertRecord(e)).ToList();
                    foreach (var agent in agents)
                    {
                        if (sessionCounts.ContainsKey(agent.ID)) 
                        {
                            agent.ChatsToday = sessionCounts[agent.ID];
                        }

                        if (tags.ContainsKey(agent.ID))
                        {
                            agent.BestMatchTags = tags[agent.ID];
                        }
                    }

                    return agents;
                }
            }

            /// <summary>
            /// Lists the URIs of archived experts only, with no filter on queue membership.
            /// </summary>
            public List<string> ArchivedExpertUris()
            {
                using (var db = Data.DataExtensions.GetContext())
                {
                    return db.Experts.Where(e => e.IsArchived).Select(e => e.URI).ToList();
                }
            }

            /// <summary>
            /// Returns null both when no queue has this id and when the queue has no schedule.
            /// </summary>
            public ScheduleRecord GetScheduleForQueue(int queueId)
            {
                using (var db = Data.DataExtensions.GetContext())
                {
                    var schedules = db.Queues.Where(q => q.QueueID == queueId).Select(q => q.QueueSchedule).FirstOrDefault();
                    return schedules == null ? null : new ScheduleRecord(schedules);
                }
            }

            /// <summary>
            /// Throws when the queue does not exist, but returns an empty list for an existing
            /// queue with no active members. URIs are lower-cased invariantly so callers can
            /// compare them without regard to case.
            /// </summary>
            public List<string> GetExpertUrisForQueue(int queueId)
            {
                using (var db = Data.DataExtensions.GetContext())
                {
                    if (!db.Queues.Any(q => q.QueueID == queueId))
                    {
                        throw new ArgumentException("No queue with id " + queueId, "queueId");
                    }

                    // Memberships are materialized first, and each Expert is then read while the
                    // context is still open.
                    var queueExperts = db.QueueExperts.Where(qe => (qe.QueueID == queueId) && !qe.IsArchived).ToList();
                    return queueExperts.Select(e => e.Expert.URI.ToLowerInvariant()).ToList();
                }
            }

            /// <summary>
            /// Throws ArgumentException when the expert has no non-archived membership in the
            /// queue; the URI match is done by the database.
            /// </summary>
            public int GetPriorityForExpertInQueue(string expertUri, int queueId)
            {
                using (var db = Data.DataExtensions.GetContext())
                {
                    var expertQueue = db.QueueExperts.FirstOrDefault(qe => (qe.QueueID == queueId) && !qe.IsArchived && (qe.Expert.URI == expertUri));
                    if (expertQueue == null)
                    {
                        throw new ArgumentException(string.Format("Expert {0} is not provisioned in queue {1}", expertUri, queueId));
                    }

                    return expertQueue.Priority;
                }
            }

            /// <summary>
            /// Returns the membership's DisabledAtStart flag, and throws ArgumentException like
            /// GetPriorityForExpertInQueue when there is no non-archived membership.
            /// </summary>
            public bool CantReceiveChats(string expertUri, int queueId)
            {
                using (var db = Data.DataExtensions.GetContext())
                {
                    var expertQueue = db.QueueExperts.FirstOrDefault(qe => (qe.QueueID == queueId) && !qe.IsArchived && (qe.Expert.URI == expertUri));
                    if (expertQueue == null)
                    {
                        throw new ArgumentException(string.Format("Expert {0} is not provisioned in queue {1}", expertUri, queueId));
                    }

                    return expertQueue.DisabledAtStart;
                }
            }

            /// <summary>
            /// Requires a non-archived queue whose channel is also non-archived; otherwise it
            /// throws ArgumentException or InvalidOperationException respectively. QueueRecord
            /// receives a lookup from every non-archived expert's id to their full name and URI.
            /// </summary>
            public QueueRecord GetQueueDefinition(int queueId)
            {
                using (var db = Data.DataExtensions.GetContext())
                {
                    var queue = db.Queues.FirstOrDefault(qu => (qu.QueueID == queueId) && !qu.IsArchived);
                    if (queue == null)
                    {
                        throw new ArgumentException("No enabled, non-archived queue found with id " + queueId, "queueId");
                    }

                    if (queue.Channel.IsArchived)
                    {
                        throw new InvalidOperationException($"Dispatcher {queue.Channel.URI}({queue.Channel.ChannelID}) is archived, cannot start queue {queue.Name}({queue.QueueID}) with archived dispatcher");
                    }

                    var experts = db.Experts.NonArchived().ToDictionary(k => k.ExpertID, v => new Tuple<string, string>(v.FirstName + " " + v.LastName, v.URI));
                    return new QueueRecord(queue, experts);
                }
            }

            /// <summary>
            /// Both the queue, found by channel URI, and the expert, found by URI, must exist or
            /// ArgumentException is thrown; the expert's archived flag is not checked.
            /// </summary>
            public ExpertFormattingData GetExpertNameFormattingData(string queueUri, string expertUri)
            {
                using (var db = Data.DataExtensions.GetContext())
                {
                    var queue = db.Queues.FirstOrDefault(q => q.Channel.URI == queueUri);
                    if (queue == null)
                    {
                        throw new ArgumentException("No queue with uri " + queueUri);
                    }

                    var expert = db.Experts.FirstOrDefault(e => e.URI == expertUri);
                    if (expert == null)
                    {
                        throw new ArgumentException("No expert with uri " + expertUri);
                    }

                    return new ExpertFormattingData(queue.Name, expert);
                }
            }

            /// <summary>
            /// Finds the queue by its channel URI and throws ArgumentException when none matches,
            /// rather than returning null.
            /// </summary>
            public string GetQueueNameByUri(string queueUri)
            {
                using (var db = Data.DataExtensions.GetContext())
                {
                    var queue = db.Queues.FirstOrDefault(q => q.Channel.URI == queueUri);
                    if (queue == null)
                    {
                        throw new ArgumentException("No queue with uri " + queueUri);
                    }

                    return queue.Name;
                }
            }

            #endregion

        }

        #endregion
    }
}
