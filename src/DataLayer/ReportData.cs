/*
 * Reads chat-session, queue, agent, tag, rating and suggestion data for reports and turns it into
 * lists, counts and dictionaries. The abstract ReportData class only hands out one shared
 * IReportData, built lazily; the private nested SqlReportData is the only implementation shown.
 * Each public query method opens its own data context from DataExtensions.GetContext, narrows
 * sessions with chained filters such as InQueues, Between, WithState and WasAnswered, then
 * projects or counts the result. Almost every method catches every exception, logs it with the
 * name of the method that threw, and returns an empty list, empty dictionary, empty stats object
 * or null. So a failed query looks like a period with no data. The interval-availability and
 * chat-interval methods pass loaded data or an open query on to private static helpers.
 */
using System;
using System.Collections.Generic;
using System.Data.Linq.SqlClient;
using System.Linq;
using Chime.Enums;
using Chime.Utils;
using DataLayer.Data;
using DataLayer.DTOs;
using DataLayer.DTOs.Report;
using DataLayer.Dtos.Report;
using log4net;

namespace DataLayer
{
    /// <summary>
    /// Never instantiated. Its only public member is the static Instance, and the SQL
    /// implementation is a private nested type, so callers can reach it only through Instance.
    /// </summary>
    public abstract class ReportData
    {
        /// <summary>
        /// Shared by the outer and the nested class; every catch block in the file writes through
        /// this logger.
        /// </summary>
        private static readonly ILog Log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Read by the Lazy factory below only on the first access to Instance. The built object is
        /// then cached, so any later value of this field has no effect.
        /// </summary>
        private static DataSourceType _dataSourceType = DataSourceType.SQL;

        /// <summary>
        /// Lazy&lt;T&gt; built with only a factory uses the ExecutionAndPublication mode, so the
        /// factory runs at most once even under concurrent first access. Both its result and any
        /// exception it throws are cached for all later reads of Value.
        /// </summary>
        private static readonly Lazy<IReportData> Lazy =
            new Lazy<IReportData>(() =>
            {
                // The SQLite and default branches throw NotImplementedException and
                // NotSupportedException. Neither type is caught by Instance, so both propagate out
                // of the getter to the caller.
                switch (_dataSourceType)
                {
                    case DataSourceType.SQL:
                        return new SqlReportData();
                    case DataSourceType.SQLite:
                        throw new NotImplementedException();
                    default:
                        throw new NotSupportedException($"ReportData._dataSourceType = {_dataSourceType}");
                }
            });

        /// <summary>
        /// Returns the cached implementation, or null after logging when Lazy.Value raises one of
        /// the two exception types caught below. Callers must handle a null result.
        /// </summary>
        public static IReportData Instance
        {
            get
            {
                try
                {
                    return Lazy.Value;
                }
                catch (MemberAccessException e)
                {
                    // TargetSite is the method in which the exception was thrown, so the log names
                    // the failing method rather than this getter.
                    Log.Error($"Exception in {e.TargetSite.Name}", e);
                }
                catch (InvalidOperationException e)
                {
                    Log.Error($"Exception in {e.TargetSite.Name}", e);
                }

                // Reached only when one of the two catch blocks above has run.
                return null;
            }
        }

        /// <summary>
        /// Each method follows the same shape: create a context in a using block, build a query,
        /// materialize it with ToList or Count, and convert failures into a logged empty result.
        /// Because the context is disposed at the end of each method, entities returned or passed
        /// on must already be loaded.
        /// </summary>
        private class SqlReportData : IReportData
        {
            /// <summary>
            /// Applies no state or type filter, so this is the full set of sessions in the given
            /// queues and time window. The IM, webchat, bot and state-specific methods below each
            /// select subsets of it.
            /// </summary>
            public List<DateTime> GetInboundSessionStartTimes(List<int> queueIds, DateTime startTime, DateTime endTime)
            {
                using (QMLyncDataContext db = DataExtensions.GetContext())
                {
                    try
                    {
                        // The chain stays an unexecuted query until ToList, so only the start-time
                        // column is read, not whole session rows.
                        return db.Sessions.InQueues(queueIds)
                            .Between(startTime, endTime)
                            .Select(s => s.SessionStartTime)
                            .ToList();
                    }
                    catch (Exception e)
                    {
                        Log.Error($"Exception in {e.TargetSite.Name}", e);
                        return new List<DateTime>();
                    }
                }
            }

            /// <summary>
            /// Takes the sessions not matched by the IsWebSeeker == true filter that the webchat
            /// and bot methods start from.
            /// </summary>
            public List<DateTime> GetImChatSessionStartTimes(List<int> queueIds, DateTime startTime, DateTime endTime)
            {
                using (QMLyncDataContext db = DataExtensions.GetContext())
                {
                    try
                    {
                        return db.Sessions.InQueues(queueIds)
                            .Between(startTime, endTime)
                            .Where(s => s.IsWebSeeker != true)
                            .Select(s => s.SessionStartTime)
                            .ToList();
                    }
                    catch (Exception e)
                    {
                        Log.Error($"Exception in {e.TargetSite.Name}", e);
                        return new List<DateTime>();
                    }
                }
            }

            /// <summary>
            /// Web-seeker sessions are split further by their metadata. A session counts as webchat
            /// when its chatType is "WebClient", or when both a platform and a referrer URL are
            /// present.
            /// </summary>
            public List<DateTime> GetWebchatSessionStartTimes(List<int> queueIds, DateTime startTime, DateTime endTime)
            {
                using (QMLyncDataContext db = DataExtensions.GetContext())
                {
                    try
                    {
                        // Still a deferred query at this point; nothing has been sent to the
                        // database yet.
                        var webchatSessions = db.Sessions.InQueues(queueIds)
                            .Between(startTime, endTime)
                            .Where(s => s.IsWebSeeker == true);
                        // ToList runs before the Where because parsing metadata into a
                        // SeekerDataDictionary cannot be translated into SQL. The anonymous
                        // projection limits the download to the two columns the in-memory filter
                        // and the result need.
                        return webchatSessions.Select(s => new { s.MetaData, s.SessionStartTime })
                            .ToList()
                            .Where(s =>
                            {
                                // Example: chatType "WebClient" passes at once. No chatType, with
                                // platform "x" and a referrer URL, passes the second test. A
                                // platform with no referrer fails both tests and is dropped.
                                var metaData = new SeekerDataDictionary(s.MetaData);
                                if (metaData.Get("chatType") == "WebClient")
                                {
                                    return true;
                                }
                                if (!string.IsNullOrEmpty(metaData.Get("platform")) &&
                                    !string.IsNullOrEmpty(SeekerDataProps.GetReferrerUrl(metaData)))
                                {
                                    return true;
                                }

                                return false;
                            }).Select(s => s.SessionStartTime).ToList();
                    }
                    catch (Exception e)
                    {
                        Log.Error($"Exception in {e.TargetSite.Name}", e);
                        return new List<DateTime>();
                    }
                }
            }

            /// <summary>
            /// Mirror image of the webchat filter. A web-seeker session counts as a bot session
            /// when its chatType is "Bot", or when neither a platform nor a referrer URL is
            /// present.
            /// </summary>
            public List<DateTime> GetBotSessionStartTimes(List<int> queueIds, DateTime startTime, DateTime endTime)
            {
                using (QMLyncDataContext db = DataExtensions.GetContext())
                {
                    try
                    {
                        var webchatSessions = db.Sessions.InQueues(queueIds)
                            .Between(startTime, endTime)
                            .Where(s => s.IsWebSeeker == true);
                        return webchatSessions.Select(s => new { s.MetaData, s.SessionStartTime })
                            .ToList()
                            .Where(s =>
                            {
                                var metaData = new SeekerDataDictionary(s.MetaData);
                                if (metaData.Get("chatType") == "Bot")
                                {
                                    return true;
                                }
                                // Both values must be empty here, whereas the webchat method needs
                                // both non-empty. The two methods are not exclusive: a chatType of
                                // "Bot" with platform and referrer both set passes this method's
                                // first test and the webchat method's second.
                                if (string.IsNullOrEmpty(metaData.Get("platform")) &&
                                    string.IsNullOrEmpty(SeekerDataProps.GetReferrerUrl(metaData)))
                                {
                                    return true;
                                }

                                return false;
                            }).Select(s => s.SessionStartTime).ToList();
                    }
                    catch (Exception e)
                    {
                        Log.Error($"Exception in {e.TargetSite.Name}", e);
                        return new List<DateTime>();
                    }
                }
            }

            /// <summary>
            /// Keeps only the sessions that the WasAnswered filter accepts, with no state
            /// restriction.
            /// </summary>
            public List<DateTime> GetConnectedSessionStartTimes(List<int> queueIds, DateTime startTime, DateTime endTime)
            {
                using (QMLyncDataContext db = DataExtensions.GetContext())
                {
                    try
                    {
                        return db.Sessions.InQueues(queueIds)
                            .Between(startTime, endTime)
                            .WasAnswered()
                            .Select(s => s.SessionStartTime)
                            .ToList();
                    }
                    catch (Exception e)
                    {
                        Log.Error($"Exception in {e.TargetSite.Name}", e);
                        return new List<DateTime>();
                    }
                }
            }

            /// <summary>
            /// Same pattern as the other start-time methods, limited to the QueueUnavailable seeker
            /// state.
            /// </summary>
            public List<DateTime> GetQueueUnavailableSessionStartTimes(List<int> queueIds, DateTime startTime, DateTime endTime)
            {
                using (QMLyncDataContext db = DataExtensions.GetContext())
                {
                    try
                    {
                        return db.Sessions.InQueues(queueIds)
                            .Between(startTime, endTime)
                            .WithState(SeekerState.QueueUnavailable)
                            .Select(s => s.SessionStartTime)
                            .ToList();
                    }
                    catch (Exception e)
                    {
                        Log.Error($"Exception in {e.TargetSite.Name}", e);
                        return new List<DateTime>();
                    }
                }
            }

            /// <summary>
            /// Same pattern, limited to the Deflected seeker state.
            /// </summary>
            public List<DateTime> GetDeflectedSessionStartTimes(List<int> queueIds, DateTime startTime, DateTime endTime)
            {
                using (QMLyncDataContext db = DataExtensions.GetContext())
                {
                    try
                    {
                        return db.Sessions.InQueues(queueIds)
                            .Between(startTime, endTime)
                            .WithState(SeekerState.Deflected)
                            .Select(s => s.SessionStartTime)
                            .ToList();
                    }
                    catch (Exception e)
                    {
                        Log.Error($"Exception in {e.TargetSite.Name}", e);
                        return new List<DateTime>();
                    }
                }
            }

            /// <summary>
            /// Dropped and TimedOut sessions together make up "abandoned" here; the same pair is
            /// used by GetQueueAbandonedCounts and GetAbandonedOverTimeByQueue.
            /// </summary>
            public List<DateTime> GetAbandonedSessionStartTimes(List<int> queueIds, DateTime startTime, DateTime endTime)
            {
                using (QMLyncDataContext db = DataExtensions.GetContext())
                {
                    try
                    {
                        return db.Sessions.InQueues(queueIds)
                            .Between(startTime, endTime)
                            .WithState(SeekerState.Dropped, SeekerState.TimedOut)
                            .Select(s => s.SessionStartTime)
                            .ToList();
                    }
                    catch (Exception e)
                    {
                        Log.Error($"Exception in {e.TargetSite.Name}", e);
                        return new List<DateTime>();
                    }
                }
            }

            /// <summary>
            /// Builds one ChatDurationData per session in the window, whatever its state. The
            /// constructor receives the whole session entity.
            /// </summary>
            public List<ChatDurationData> GetChatDurationData(List<int> queueIds, DateTime startTime, DateTime endTime)
            {
                using (QMLyncDataContext db = DataExtensions.GetContext())
                {
                    try
                    {
                        var data = db.Sessions.InQueues(queueIds)
                            .Between(startTime, endTime)
                            .Select(s => new ChatDurationData(s)).ToList();
                        return data;
                    }
                    catch (Exception e)
                    {
                        Log.Error($"Exception in {e.TargetSite.Name}", e);
                        return new List<ChatDurationData>();
                    }
                }
            }

            /// <summary>
            /// Produces one row per participating expert per answered session. A session handled by
            /// two participating experts yields two rows, in order of their SessionExpert
            /// timestamps.
            /// </summary>
            public List<AgentChatDurationData> GetByAgentChatDurationData(List<int> queueIds, DateTime startTime, DateTime endTime)
            {
                using (var db = DataExtensions.GetContext())
                {
                    try
                    {
                        // Eager-loads SessionExperts with each session so the loop below does not
                        // issue a query per session. With LINQ to SQL the options must be assigned
                        // before the context runs its first query.
                        var loadOptions = new System.Data.Linq.DataLoadOptions();
                        loadOptions.LoadWith<Data.Session>(s => s.SessionExperts);
                        db.LoadOptions = loadOptions;

                        var sessions = db.Sessions.InQueues(queueIds)
                            .Between(startTime, endTime)
                            .WasAnswered()
                            .ToList();

                        var results = new List<AgentChatDurationData>();

                        foreach (var session in sessions)
                        {
                            // Example: a session with expert rows A (participated, 10:05), B (not
                            // participated) and C (participated, 10:01) adds C first, then A; B is
                            // skipped.
                            foreach (var sessionExpert in session.SessionExperts.Where(se => se.Participated).OrderBy(se => se.Timestamp))
                            {
                                results.Add(new AgentChatDurationData(session, sessionExpert.Expert, sessionExpert));
                            }
                        }
                        return results;
                    }
                    catch (Exception e)
                    {
                        Log.Error($"Exception in {e.TargetSite.Name}", e);
                        return new List<AgentChatDurationData>();
                    }
                }
            }

            /// <summary>
            /// Combines sessions in the Inactive state with those accepted by WithStateConnected,
            /// and builds a QueueChatDurationData for each.
            /// </summary>
            public List<QueueChatDurationData> GetByQueueChatDurationData(List<int> queueIds, DateTime startTime, DateTime endTime)
            {
                using (var db = DataExtensions.GetContext())
                {
                    try
                    {
                        List<Data.Session> inactiveSessions = db.Sessions.InQueues(queueIds).Between(startTime, endTime)
                            .WithState(SeekerState.Inactive)
                            .ToList();
                        List<Data.Session> sessions = db.Sessions.InQueues(queueIds)
                            .Between(startTime, endTime)
                            .WithStateConnected()
                            .ToList();

                        // Both lists are already in memory, so this is a LINQ-to-Objects Union. A
                        // session present in both lists is emitted only once under the entity's
                        // default equality.
                        return inactiveSessions.Union(sessions).Select(s => new QueueChatDurationData(s)).ToList();
                    }
                    catch (Exception e)
                    {
                        Log.Error($"Exception in {e.TargetSite.Name}", e);
                        return new List<QueueChatDurationData>();
                    }
                }
            }

            /// <summary>
            /// Same two state groups as the duration method, restricted to answered sessions.
            /// Unlike GetByQueueChatDurationData, neither query is materialized before the Union.
            /// </summary>
            public List<QueueASA> GetByQueueASA(List<int> queueIds, DateTime startTime, DateTime endTime)
            {
                using (var db = DataExtensions.GetContext())
                {
                    try
                    {
                        var inactiveSessions = db.Sessions.InQueues(queueIds)
                            .Between(startTime, endTime)
                            .WasAnswered()
                            .WithState(SeekerState.Inactive);
                        var sessions = db.Sessions.InQueues(queueIds)
                            .Between(startTime, endTime)
                            .WasAnswered()
                            .WithStateConnected();

                        return inactiveSessions.Union(sessions).Select(s => new QueueASA(s)).ToList();
                    }
                    catch (Exception e)
                    {
                        Log.Error($"Exception in {e.TargetSite.Name}", e);
                        return new List<QueueASA>();
                    }
                }
            }

            /// <summary>
            /// Pairs each answered session's wait time with the first participating expert found in
            /// its eager-loaded SessionExperts.
            /// </summary>
            public List<AgentASA> GetByAgentASA(List<int> queueIds, DateTime startTime, DateTime endTime)
            {
                using (var db = DataExtensions.GetContext())
                {
                    try
                    {
                        var loadOptions = new System.Data.Linq.DataLoadOptions();
                        loadOptions.LoadWith<Data.Session>(s => s.SessionExperts);
                        db.LoadOptions = loadOptions;

                        var sessions = db.Sessions.InQueues(queueIds)
                            .Between(startTime, endTime)
                            .WasAnswered()
                            .ToList();

                        // First throws InvalidOperationException if an answered session has no
                        // participating expert row. The catch below then turns the whole report
                        // into an empty list rather than skipping that one session.
                        return sessions
                            .Select(s => new AgentASA(s.SessionExperts.First(se => se.Participated).Expert,
                                s.WaitTime))
                            .ToList();
                    }
                    catch (Exception e)
                    {
                        Log.Error($"Exception in {e.TargetSite.Name}", e);
                        return new List<AgentASA>();
                    }
                }
            }

            /// <summary>
            /// Has no try block of its own; the helper catches its own failures and returns an
            /// empty session list and an empty agent list, which yields an empty result here.
            /// </summary>
            public List<AgentConversationCount> GetAgentConnectedCounts(List<int> queueIds, DateTime startTime, DateTime endTime)
            {
                List<Data.Session> queueSessions = GetSessionsAndExpertsInQueues(queueIds, startTime, endTime, out List<ExpertNameData> agents);
                return agents.Select(agent => new AgentConversationCount(agent, queueSessions)).ToList();
            }

            /// <summary>
            /// Lists agents with at least one non-participating assignment whose DeclineReason
            /// equals NetworkError, with the number of such assignments in the window.
            /// </summary>
            public List<AgentConversationCount> GetAgentNetworkErrorCounts(List<int> queueIds, DateTime startTime, DateTime endTime)
            {
                using (var db = DataExtensions.GetContext())
                {
                    try
                    {
                        var loadOptions = new System.Data.Linq.DataLoadOptions();
                        loadOptions.LoadWith<Data.Session>(s => s.SessionExperts);
                        db.LoadOptions = loadOptions;

                        var queueSessions = db.Sessions.InQueues(queueIds).Between(startTime, endTime).ToList();
                        // The candidate agents are every expert with any non-participating row.
                        // Their counts are then summed over all loaded sessions, once per agent,
                        // so the work grows with agents times sessions. Agents whose count is zero
                        // are removed by the final Where.
                        var data = queueSessions.Select(qs => qs.SessionExperts.Where(se => !se.Participated).Select(se => se.Expert).Distinct()).SelectMany(e => e)
                            .Distinct()
                            .Select(e => new ExpertNameData(e))
                            .Select(agent => new AgentConversationCount
                            {
                                ExpertId = agent.ExpertID,
                                AgentFullName = agent.FullName,
                                Count = queueSessions.Sum(qs => qs.SessionExperts.Count(se => se.ExpertID == agent.ExpertID && !se.Participated && se.DeclineReason == (int?)DeclineReason.NetworkError)),
                            })
                            .Where(a => a.Count > 0)
                            .ToList();

                        return data;
                    }
                    catch (Exception e)
                    {
                        Log.Error($"Exception in {e.TargetSite.Name}", e);
                        return new List<AgentConversationCount>();
                    }
                }
            }

            /// <summary>
            /// Uses the same candidate agents as the network-error method but counts rows declined
            /// for SeekerDroppedQueue, Decline, Rejected, or with no DeclineReason at all.
            /// </summary>
            public List<AgentConversationCount> GetAgentAbandonedCounts(List<int> queueIds, DateTime startTime, DateTime endTime)
            {
                using (var db = DataExtensions.GetContext())
                {
                    try
                    {
                        var loadOptions = new System.Data.Linq.DataLoadOptions();
                        loadOptions.LoadWith<Data.Session>(s => s.SessionExperts);
                        db.LoadOptions = loadOptions;

                        var queueSessions = db.Sessions.InQueues(queueIds).Between(startTime, endTime).ToList();
                        // There is no Count > 0 filter here. An agent whose only non-participating
                        // rows carry some other reason, such as NetworkError, still appears with a
                        // count of 0.
                        var data = queueSessions.Select(qs => qs.SessionExperts.Where(se => !se.Participated).Select(se => se.Expert).Distinct()).SelectMany(e => e)
                            .Distinct()
                            .Select(e => new ExpertNameData(e))
                            .Select(agent => new AgentConversationCount
                            {
                                ExpertId = agent.ExpertID,
                                AgentFullName = agent.FullName,
                                Count = queueSessions.Sum(qs => qs.SessionExperts.Count(se => se.ExpertID == agent.ExpertID && !se.Participated &&
                                                                                              ((se.DeclineReason == (int?)DeclineReason.SeekerDroppedQueue) ||
                                                                                               (se.DeclineReason == (int?)DTOs.ExpertResponse.Decline) ||
                                                                                               (se.DeclineReason == (int?)DeclineReason.Rejected) ||
                                                                                               !se.DeclineReason.HasValue))),
                            })
                            .ToList();

                        return data;
                    }
                    catch (Exception e)
                    {
                        Log.Error($"Exception in {e.TargetSite.Name}", e);
                        return new List<AgentConversationCount>();
                    }
                }
            }

            /// <summary>
            /// The connected total for each queue is the sum of three answered-session counts:
            /// states 4 and 5, state 0 with a ConnectedTime, and sessions accepted by
            /// WithStateConnected.
            /// </summary>
            public List<QueueConversationCount> GetQueueConnectedCounts(List<int> queueIds, DateTime startTime, DateTime endTime)
            {
                using (var db = DataExtensions.GetContext())
                {
                    try
                    {
                        var queues = db.Queues.WithQueueIDs(queueIds);
                        // Only the ID and name are loaded. The list fixes the queue order of the
                        // result, and each Count call below runs its own database query per queue.
                        var queueTuples = queues.Select(q => new { q.QueueID, q.Name }).ToList();

                        // This list becomes the returned object; the other two lists are merged
                        // into it below.
                        var answered = queueTuples.Select(q => new QueueConversationCount
                        {
                            QueueId = q.QueueID,
                            QueueName = q.Name,
                            Count = db.Sessions.InQueue(q.QueueID).Between(startTime, endTime).WithState(4/*Inactive*/, 5/*Disconnected*/).WasAnswered().Count()
                        }).ToList();

                        var inactiveQueued = queueTuples.Select(q => new QueueConversationCount
                        {
                            QueueId = q.QueueID,
                            QueueName = q.Name,
                            Count = db.Sessions
                                .InQueue(q.QueueID)
                                .Between(startTime, endTime)
                                .WithState(0 /*Queued*/)
                                .Where(s => s.ConnectedTime != null)
                                .WasAnswered()
                                .Count()
                        }).ToList();

                        var connected = queueTuples.Select(q => new QueueConversationCount
                        {
                            QueueId = q.QueueID,
                            QueueName = q.Name,
                            Count = db.Sessions.InQueue(q.QueueID).Between(startTime, endTime).WithStateConnected().WasAnswered().Count()
                        }).ToList();

                        // Example: a queue with 3 sessions in states 4 or 5, 1 in state 0 with a
                        // ConnectedTime, and 2 counted by WithStateConnected returns Count = 3 + 1
                        // + 2 = 6. Null-coalescing adds 0 when a queue has no matching entry.
                        foreach (var count in answered)
                        {
                            var inactive = inactiveQueued.FirstOrDefault(c => c.QueueId == count.QueueId);
                            var active = connected.FirstOrDefault(c => c.QueueId == count.QueueId);
                            count.Count += (inactive?.Count ?? 0) + (active?.Count ?? 0);
                        }
                        return answered;
                    }
                    catch (Exception e)
                    {
                        Log.Error($"Exception in {e.TargetSite.Name}", e);
                        return new List<QueueConversationCount>();
                    }
                }
            }

            /// <summary>
            /// One database count per queue of Dropped plus TimedOut sessions in the window.
            /// </summary>
            public List<QueueConversationCount> GetQueueAbandonedCounts(List<int> queueIds, DateTime startTime, DateTime endTime)
            {
                using (var db = DataExtensions.GetContext())
                {
                    try
                    {
                        var queues = db.Queues.WithQueueIDs(queueIds);
                        var queueTuples = queues.Select(q => new { q.QueueID, q.Name }).ToList();

                        var data = queueTuples.Select(q => new QueueConversationCount
                        {
                            QueueId = q.QueueID,
                            QueueName = q.Name,
                            Count = db.Sessions.InQueue(q.QueueID).Between(startTime, endTime).WithState(SeekerState.Dropped, SeekerState.TimedOut).Count(),
                        }).ToList();
                        return data;
                    }
                    catch (Exception e)
                    {
                        Log.Error($"Exception in {e.TargetSite.Name}", e);
                        return new List<QueueConversationCount>();
                    }
                }
            }

            /// <summary>
            /// One database count per queue of all sessions in the window, with no state filter.
            /// </summary>
            public List<QueueConversationCount> GetQueueInboundCounts(List<int> queueIds, DateTime startTime, DateTime endTime)
            {
                using (var db = DataExtensions.GetContext())
                {
                    try
                    {
                        var queues = db.Queues.WithQueueIDs(queueIds);
                        var queueTuples = queues.Select(q => new { q.QueueID, q.Name }).ToList();

                        var data = queueTuples.Select(q => new QueueConversationCount
                        {
                            QueueId = q.QueueID,
                            QueueName = q.Name,
                            Count = db.Sessions.InQueue(q.QueueID).Between(startTime, endTime).Count(),
                        }).ToList();
                        return data;
                    }
                    catch (Exception e)
                    {
                        Log.Error($"Exception in {e.TargetSite.Name}", e);
                        return new List<QueueConversationCount>();
                    }
                }
            }

            /// <summary>
            /// Builds one queue's traffic summary from a single load of its sessions. Each category
            /// is then filtered in memory.
            /// </summary>
            public QueueTrafficStats GetQueueTrafficStatsFor(int queueId, DateTime startTime, DateTime endTime)
            {
                using (var db = DataExtensions.GetContext())
                {
                    try
                    {
                        var dbQueue = db.GetQueue(queueId);
                        // The ArgumentException is thrown inside the try, so the catch below logs
                        // it and the method returns an empty QueueTrafficStats instead of
                        // throwing.
                        if (dbQueue == null)
                        {
                            throw new ArgumentException($"No queue with id={queueId}", nameof(queueId));
                        }

                        var queueName = dbQueue.Name;
                        // Sessions are loaded once. AsQueryable wraps the in-memory list, so each
                        // WithState call below filters that list without another database round
                        // trip.
                        var queueSessions = db.Sessions.InQueue(queueId).Between(startTime, endTime).ToList().AsQueryable();

                        var closed = queueSessions.WithState(SeekerState.Inactive).ToList();
                        // State 0 sessions that have a ConnectedTime are treated like closed and
                        // connected ones when building the answered set.
                        var halted = queueSessions.WithState(0).Where(s => s.ConnectedTime != null).ToList();
                        var connected = queueSessions.WithStateConnected().ToList();
                        // A session counts as answered only if it falls into one of the three
                        // groups and has at least one participating expert. The Union keeps one
                        // copy of a session found in more than one group.
                        var asaSessions = closed.Union(halted).Union(connected).Where(s => s.SessionExperts.Any(se => se.Participated)).ToList();
                        // Sessions in raw states -1 and -2 are reported as Waiting.
                        var queued = queueSessions.WithState(-1, -2).ToList();
                        var dropped = queueSessions.WithState(SeekerState.Dropped).ToList();
                        var timedOut = queueSessions.WithState(SeekerState.TimedOut).ToList();
                        var rolledOver = queueSessions.WithState(SeekerState.RolledOver).ToList();
                        var disconnected = queueSessions.WithState(SeekerState.Completed).ToList();
                        var queueUnavailable = queueSessions.WithState(SeekerState.QueueUnavailable).ToList();
                        var deflected = queueSessions.WithState(SeekerState.Deflected).ToList();
                        // Remains 0 when there are no answered sessions, or when the averaging
                        // fails and the inner catch logs the error.
                        var asa = 0.0;
                        try
                        {
                            if (asaSessions.Any())
                            {
                                // A missing WaitTime counts as zero seconds. Example: waits of 10
                                // s, 20 s and none give (10 + 20 + 0) / 3 = 10.
                                asa = asaSessions.Select(s => (s.WaitTime ?? new TimeSpan()).TotalSeconds).Average();
                            }
                        }
                        catch (Exception e)
                        {
                            Log.Error($"Exception in {e.TargetSite.Name}", e);
                        }

                        // Sessions that fall into none of the subtracted groups are logged as
                        // warnings only. Rolled-over and deflected sessions are not subtracted
                        // here, so they are logged too, though they are still counted in their own
                        // fields.
                        var notSure = queueSessions.Except(asaSessions).Except(dropped).Except(timedOut).Except(disconnected).Except(queued).Except(queueUnavailable).ToList();
                        if (notSure.Any())
                        {
                            foreach (var session in notSure)
                            {
                                Log.WarnFormat("Weird session: {0}, {1}, {2}", session.SessionID,
                                    session.SessionStartTime, session.SeekerStatus);
                            }
                        }
                        // Total is the size of the full loaded set. The category counts are
                        // computed independently and are not forced to add up to it.
                        return new QueueTrafficStats()
                        {
                            QueueName = queueName,
                            QueueId = queueId,
                            Answered = asaSessions.Count,
                            Dropped = dropped.Count,
                            TimedOut = timedOut.Count,
                            QueueUnavailable = queueUnavailable.Count,
                            ASA = asa,
                            Total = queueSessions.Count(),
                            Disconnected = disconnected.Count,
                            Waiting = queued.Count,
                            RolledOver = rolledOver.Count,
                            Deflected = deflected.Count
                        };
                    }
                    catch (Exception e)
                    {
                        Log.Error($"Exception in {e.TargetSite.Name}", e);
                        return new QueueTrafficStats();
                    }
                }
            }

            /// <summary>
            /// One AbandonedOverTimeData per Dropped or TimedOut session. The constructor receives
            /// the whole entity.
            /// </summary>
            public List<AbandonedOverTimeData> GetAbandonedOverTimeByQueue(List<int> queueIds, DateTime startTime, DateTime endTime)
            {
                using (var db = DataExtensions.GetContext())
                {
                    try
                    {
                        return db.Sessions.InQueues(queueIds).Between(startTime, endTime)
                            .WithState(SeekerState.Dropped, SeekerState.TimedOut)
                            .Select(s => new AbandonedOverTimeData(s)).ToList();
                    }
                    catch (Exception e)
                    {
                        Log.Error($"Exception in {e.TargetSite.Name}", e);
                        return new List<AbandonedOverTimeData>();
                    }
                }
            }

            /// <summary>
            /// Returns null when the queue does not exist, when its target is unset, or when the
            /// lookup fails.
            /// </summary>
            public int? GetTargetChatDuration(int queueId)
            {
                using (var db = DataExtensions.GetContext())
                {
                    try
                    {
                        return db.GetQueue(queueId)?.TargetChatDuration;
                    }
                    catch (Exception e)
                    {
                        Log.Error($"Exception in {e.TargetSite.Name}", e);
                        return null;
                    }
                }
            }

            /// <summary>
            /// Same null rules as GetTargetChatDuration, for the queue's TargetConcurrent value.
            /// </summary>
            public int? GetTargetConcurrency(int queueId)
            {
                using (var db = DataExtensions.GetContext())
                {
                    try
                    {
                        return db.GetQueue(queueId)?.TargetConcurrent;
                    }
                    catch (Exception e)
                    {
                        Log.Error($"Exception in {e.TargetSite.Name}", e);
                        return null;
                    }
                }
            }

            /// <summary>
            /// Same null rules as GetTargetChatDuration, for the queue's TargetASA value.
            /// </summary>
            public int? GetTargetASA(int queueId)
            {
                using (var db = DataExtensions.GetContext())
                {
                    try
                    {
                        return db.GetQueue(queueId)?.TargetASA;
                    }
                    catch (Exception e)
                    {
                        Log.Error($"Exception in {e.TargetSite.Name}", e);
                        return null;
                    }
                }
            }

            /// <summary>
            /// Returns, for each reporting interval, how many queue members were available at its
            /// end. Unlike most methods here it has no try block, so database errors reach the
            /// caller.
            /// </summary>
            public List<Tuple<DateTime, int>> AgentsAvailableInQueuesOverTimeArchived(List<int> queueIds, DateTime startTime, DateTime endTime)
            {
                var timeFrame = ReportTimeUtilities.GetTimeFrame(startTime, endTime);
                // Each interval is a pair of times; only its Item2 is used as the sample point by
                // GetAvailableAgentsInInterval.
                var intervals = ReportTimeUtilities.GetIntervals(timeFrame, startTime, endTime);


                using (var db = DataExtensions.GetContext())
                {
                    // Keeps membership records that overlap the report window: added before its
                    // end and either never removed or removed after its start.
                    var queueMembershipEvents = db.QueueExperts
                        .InQueues(queueIds)
                        .Where(qe => qe.AddedTimestamp < endTime && (qe.RemovedTimestamp == null || qe.RemovedTimestamp > startTime))
                        .Select(qe => new QueueMembershipEventRecord(qe))
                        .ToList();
                    // The distinct expert IDs limit the availability-archive query to people who
                    // were members at some point in the window.
                    var expertIds = queueMembershipEvents.Select(qme => qme.ExpertID).Distinct().ToList();

                    // Events are read from one day before the window start, so each expert's state
                    // can be known at the first sample points. An expert whose last change is
                    // older than that has no event in range and is counted as unavailable.
                    var availabilityEvents = db.QueueAgentAvailabilityArchives
                        .Where(qaa => queueIds.Contains(qaa.QueueID) && expertIds.Contains(qaa.ExpertID) && qaa.Timestamp <= endTime && qaa.Timestamp >= startTime.AddDays(-1))
                        .Select(qaa => new AvailabilityEventRecord(qaa))
                        .ToList()
                        .OrderByDescending(qaa => qaa.Timestamp)
                        .ToList();

                    // All data is loaded by now; the counting below runs entirely in memory.
                    return CountAvailableAgentsByIntervals(queueIds, intervals, queueMembershipEvents, availabilityEvents);
                }
            }

            /// <summary>
            /// Produces one (interval end, count) tuple per interval, in the same order as the
            /// intervals.
            /// </summary>
            private static List<Tuple<DateTime, int>> CountAvailableAgentsByIntervals(ICollection<int> queueIds, IEnumerable<Tuple<DateTime, DateTime>> intervals, List<QueueMembershipEventRecord> queueMembershipEvents, List<AvailabilityEventRecord> availabilityEvents)
            {
                return intervals.Select(i => GetAvailableAgentsInInterval(i, queueIds, queueMembershipEvents, availabilityEvents))
                    .ToList();
            }

            /// <summary>
            /// An expert counts at the interval end when three things hold: a membership record in
            /// one of the queues spans that moment, the record is not marked NoChats, and their
            /// latest earlier availability event in those queues says BecameAvailable.
            /// </summary>
            private static Tuple<DateTime, int> GetAvailableAgentsInInterval(Tuple<DateTime, DateTime> interval, ICollection<int> queueIds, List<QueueMembershipEventRecord> queueMembershipEvents, List<AvailabilityEventRecord> availabilityEvents)
            {
                var timestamp = interval.Item2;
                var availables = new HashSet<int>();
                // Distinct ensures that an expert who is a member of several of the queues is
                // checked, and counted, only once.
                foreach (var expert in queueMembershipEvents.Where(qme => queueIds.Contains(qme.QueueID) && qme.AddedTimestamp < interval.Item2 && (qme.RemovedTimestamp == null || qme.RemovedTimestamp > interval.Item2) && !qme.NoChats).Select(e => e.ExpertID).Distinct().ToList())
                {
                    // FirstOrDefault on a bool gives false when there is no earlier event.
                    // Example: events "available" at 08:30 and "unavailable" at 09:30; for an
                    // interval ending 09:00 the latest earlier event is 08:30, so the expert
                    // counts, but for one ending 10:00 they do not.
                    if (availabilityEvents.Where(ae => queueIds.Contains(ae.QueueID) && ae.ExpertID == expert && ae.Timestamp < interval.Item2).OrderByDescending(ae => ae.Timestamp)
                        .Select(ae => ae.BecameAvailable)
                        .FirstOrDefault())
                    {
                        availables.Add(expert);
                    }
                }

                // The HashSet also guards against an expert being added twice.
                return new Tuple<DateTime, int>(timestamp, availables.Count);
            }

            /// <summary>
            /// Maps each participating agent's full name to the ratings of the rated sessions they
            /// took part in. Loading happens inside the context, grouping after it is disposed.
            /// </summary>
            public Dictionary<string, List<float>> GetAgentRatings(List<int> queueIds, DateTime startTime, DateTime endTime)
            {
                var agents = new List<ExpertNameData>();
                var queueSessions = new List<Data.Session>();

                using (var db = DataExtensions.GetContext())
                {
                    try
                    {
                        var loadOptions = new System.Data.Linq.DataLoadOptions();
                        loadOptions.LoadWith<Data.Session>(s => s.SessionExperts);
                        db.LoadOptions = loadOptions;

                        var sessions = db.Sessions.InQueues(queueIds)
                            .Between(startTime, endTime)
                            .WithRating();

                        // This runs one query for the agent list; the ToList below runs the
                        // session query a second time to load the sessions themselves.
                        agents = sessions.SelectMany(qs => qs.SessionExperts
                            .Where(se => se.Participated).Select(se => se.Expert).Distinct())
                            .Distinct()
                            .Select(e => new ExpertNameData(e)).ToList();
                        queueSessions = sessions.ToList();
                    }
                    catch (Exception e)
                    {
                        Log.Error($"Exception in {e.TargetSite.Name}", e);
                        // Resetting both lists makes a failed load produce an empty dictionary
                        // through the loop below.
                        agents = new List<ExpertNameData>();
                        queueSessions = new List<Data.Session>();
                    }
                }

                var dic = new Dictionary<string, List<float>>();
                foreach (var agent in agents)
                {
                    // Filtering runs in memory on the loaded sessions, using their eager-loaded
                    // SessionExperts.
                    var agentSessions = queueSessions.AsQueryable().WithExpert(agent.ExpertID).ToList();
                    if (agentSessions.Any(s => s.Rating.HasValue))
                    {
                        var ratings = agentSessions
                            .Where(s => s.Rating.HasValue)
                            .Select(s => (float)s.Rating.GetValueOrDefault())
                            .ToList();

                        // Keyed by full name, so two agents with the same full name overwrite each
                        // other, and the later agent's ratings remain.
                        dic[agent.FullName] = ratings;
                    }
                }
                return dic;
            }

            /// <summary>
            /// Loads the sessions in the window together with the distinct experts who participated
            /// in any of them. The experts are returned through the out parameter for
            /// GetAgentConnectedCounts.
            /// </summary>
            private static List<Data.Session> GetSessionsAndExpertsInQueues(List<int> queueIds, DateTime startTime, DateTime endTime, out List<ExpertNameData> agents)
            {
                using (var db = DataExtensions.GetContext())
                {
                    try
                    {
                        var loadOptions = new System.Data.Linq.DataLoadOptions();
                        loadOptions.LoadWith<Data.Session>(s => s.SessionExperts);
                        db.LoadOptions = loadOptions;

                        var sessions = db.Sessions.InQueues(queueIds)
                            .Between(startTime, endTime);

                        // Expert entities are de-duplicated per session and again across sessions
                        // before being wrapped in ExpertNameData.
                        agents = sessions.SelectMany(qs => qs.SessionExperts
                            .Where(se => se.Participated)
                            .Select(se => se.Expert).Distinct())
                            .Distinct()
                            .Select(e => new ExpertNameData(e)).ToList();
                        // The same query is executed a second time here to return the session
                        // entities.
                        return sessions.ToList();
                    }
                    catch (Exception e)
                    {
                        Log.Error($"Exception in {e.TargetSite.Name}", e);
                        agents = new List<ExpertNameData>();
                        return new List<Data.Session>();
                    }
                }
            }

            /// <summary>
            /// Counts skill tags found in session metadata. Every known BestMatch text starts at 0,
            /// so unused tags still appear in the result.
            /// </summary>
            public Dictionary<string, int> GetProblemTagCounts(List<int> queueIds, DateTime startTime, DateTime endTime)
            {
                using (var db = DataExtensions.GetContext())
                {
                    try
                    {
                        var sessions = db.Sessions.InQueues(queueIds)
                            .Between(startTime, endTime)
                            .ToList();
                        // "Not Provided" collects sessions with no skill-tag value.
                        var result = new Dictionary<string, int> { ["Not Provided"] = 0 };
                        foreach (var bm in db.BestMatches)
                        {
                            result[bm.Text] = 0;
                        }
                        foreach (var tag in sessions
                            .Select(session => new SeekerDataDictionary(session.MetaData))
                            .Select(SeekerDataProps.GetSeekerSkillTags)
                            .Select(t => { return t?.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries) ?? new string[1]; })
                            .SelectMany(t => t))
                        {
                            if (tag == null)
                            {
                                result["Not Provided"]++;
                            }
                            else
                            {
                                // Tags not among the BestMatch texts are still counted, under
                                // their own key.
                                if (!result.ContainsKey(tag))
                                {
                                    result[tag] = 0;
                                }
                                result[tag]++;
                            }
                        }
                        return result;
                    }
                    catch (Exception e)
                    {
                        Log.Error($"Exception in {e.TargetSite.Name}", e);
                        return new Dictionary<string, int>();
                    }
                }
            }

            /// <summary>
            /// Counts, per tag text, how many times sessions selected that tag; sessions with no
            /// tag selection count under "Not Provided".
            /// </summary>
            public Dictionary<string, int> GetSessionTagCounts(List<int> queueIds, DateTime startTime, DateTime endTime)
            {
                using (var db = DataExtensions.GetContext())
                {
                    try
                    {
                        var loadOptions = new System.Data.Linq.DataLoadOptions();
                        // Eager-loads each session's tag joins so the loop does not query per
                        // session.
                        loadOptions.LoadWith<Data.Session>(s => s.SessionTagJoins);
                        db.LoadOptions = loadOptions;

                        var sessions = db.Sessions.InQueues(queueIds)
                            .Between(startTime, endTime)
                            .ToList();
                        var tags = db.SessionTags.ForQueues(queueIds).ToList();
                        var result = new Dictionary<string, int> { ["Not Provided"] = 0 };
                        // Tags with identical text share one key, so their counts add up together.
                        foreach (var tag in tags.Select(st => st.Tag).Distinct())
                        {
                            result[tag] = 0;
                        }
                        foreach (var session in sessions)
                        {
                            var selectedTagIds = session.SessionTagJoins.Select(stj => stj.SessionTagID).ToList();
                            if (selectedTagIds.Count == 0)
                            {
                                result["Not Provided"]++;
                            }
                            else
                            {
                                foreach (int tag in selectedTagIds)
                                {
                                    // First throws if a session references a tag ID that is not in
                                    // this queue's tag list. The catch then returns an empty
                                    // dictionary for the whole report.
                                    result[tags.First(st => st.SessionTagID == tag).Tag]++;
                                }
                            }
                        }
                        return result;
                    }
                    catch (Exception e)
                    {
                        Log.Error($"Exception in {e.TargetSite.Name}", e);
                        return new Dictionary<string, int>();
                    }
                }
            }

            /// <summary>
            /// Groups sessions by seeker and counts outcomes by raw SeekerStatus value. Seekers
            /// whose names resolve to the same string are merged into one entry.
            /// </summary>
            public Dictionary<string, ConversationStateCounts> GetSeekerConnectedCounts(List<int> queueIds, DateTime startTime, DateTime endTime)
            {
                using (var db = DataExtensions.GetContext())
                {
                    try
                    {
                        var sessions = db.Sessions.InQueues(queueIds).Between(startTime, endTime).ToList();
                        // Distinct compares Seeker entities, and the filter below matches sessions
                        // to each seeker by equality with that entity.
                        var seekers = sessions.Select(qs => qs.Seeker).Distinct();
                        var dictionary = new Dictionary<string, ConversationStateCounts>();

                        foreach (var seeker in seekers)
                        {
                            List<Data.Session> seekerSessions = sessions.Where(s => s.Seeker == seeker).ToList();
                            var seekerName = seeker.GetSeekerName();
                            // Status 0 splits on ConnectedTime: without it the session counts as
                            // Connected, with it as Completed. A SeekerStatus with no test here
                            // adds to none of the fields.
                            var counts = new ConversationStateCounts
                            {
                                Connected =
                                    seekerSessions.Count(
                                        session => session.SeekerStatus == 0 && session.ConnectedTime == null),
                                Dropped = seekerSessions.Count(session => session.SeekerStatus == 1),
                                TimedOut = seekerSessions.Count(session => session.SeekerStatus == 2),
                                RolledOver = seekerSessions.Count(session => session.SeekerStatus == 3),
                                Completed = seekerSessions.Count(session => session.SeekerStatus == 4 ||
                                                                            (session.SeekerStatus == 0 &&
                                                                             session.ConnectedTime != null)),
                                QueueUnavailable = seekerSessions.Count(session => session.SeekerStatus == 6)
                            };
                            // Example: two seekers both named "Sam" with 2 and 3 completed
                            // sessions give one "Sam" entry with Completed = 5.
                            if (!dictionary.ContainsKey(seekerName))
                            {
                                dictionary.Add(seekerName, counts);
                            }
                            else
                            {
                                var existing = dictionary[seekerName];
                                var final = new ConversationStateCounts
                                {
                                    Connected = existing.Connected + counts.Connected,
                                    Dropped = existing.Dropped + counts.Dropped,
                                    TimedOut = existing.TimedOut + counts.TimedOut,
                                    RolledOver = existing.RolledOver + counts.RolledOver,
                                    Completed = existing.Completed + counts.Completed,
                                    QueueUnavailable = existing.QueueUnavailable + counts.QueueUnavailable
                                };
                                dictionary[seekerName] = final;
                            }
                        }
                        return dictionary;
                    }
                    catch (Exception e)
                    {
                        Log.Error($"Exception in {e.TargetSite.Name}", e);
                        return new Dictionary<string, ConversationStateCounts>();
                    }
                }
            }

            /// <summary>
            /// Returns each expert ID's chat time spans for Inactive sessions. The query is still
            /// unexecuted when it is handed to the helper, so it must be consumed before the
            /// context is disposed.
            /// </summary>
            public Dictionary<int, List<DateTimeInterval>> GetChatIntervals(List<int> queueIds, DateTime startTime, DateTime endTime)
            {
                using (var db = DataExtensions.GetContext())
                {
                    try
                    {
                        var loadOptions = new System.Data.Linq.DataLoadOptions();
                        loadOptions.LoadWith<Data.Session>(s => s.SessionExperts);
                        db.LoadOptions = loadOptions;
                        var sessions = db.Sessions.InQueues(queueIds).Between(startTime, endTime).WithState(SeekerState.Inactive);
                        return GetExpertChatIntervalsForSessions(sessions);
                    }
                    catch (Exception e)
                    {
                        Log.Error($"Exception in {e.TargetSite.Name}", e);
                        return new Dictionary<int, List<DateTimeInterval>>();
                    }
                }
            }

            /// <summary>
            /// Uses only the first participating expert of each answered session. Each span starts
            /// at that expert's timestamp and lasts for the session's ConnectedTime.
            /// </summary>
            private static Dictionary<int, List<DateTimeInterval>> GetExpertChatIntervalsForSessions(IQueryable<Data.Session> sessions)
            {
                // The First call is part of the query and is evaluated per session when ToList
                // runs.
                var sessionExperts = sessions.WasAnswered().Select(s => s.SessionExperts.First(se => se.Participated)).ToList();

                var dic = new Dictionary<int, List<DateTimeInterval>>();
                // Rows without a timestamp have no start point and are skipped.
                foreach (var sessionExpert in sessionExperts.Where(se => se.Timestamp != null))
                {
                    if (!dic.ContainsKey(sessionExpert.ExpertID))
                    {
                        dic[sessionExpert.ExpertID] = new List<DateTimeInterval>();
                    }
                    // Example: timestamp 10:00 and ConnectedTime 15 minutes give the span 10:00 to
                    // 10:15. A missing ConnectedTime yields a zero-length span. The Session
                    // navigation is read while the context is still open.
                    dic[sessionExpert.ExpertID]
                        .Add(new DateTimeInterval(sessionExpert.Timestamp.GetValueOrDefault(), sessionExpert.Timestamp.GetValueOrDefault() + sessionExpert.Session.ConnectedTime.GetValueOrDefault()));
                }
                return dic;
            }

            /// <summary>
            /// Runs the same interval computation once per queue and keys the result by queue name.
            /// </summary>
            public Dictionary<string, Dictionary<int, List<DateTimeInterval>>> GetChatIntervalsByQueue(List<int> queueIds, DateTime startTime, DateTime endTime)
            {
                using (var db = DataExtensions.GetContext())
                {
                    try
                    {
                        var loadOptions = new System.Data.Linq.DataLoadOptions();
                        loadOptions.LoadWith<Data.Session>(s => s.SessionExperts);
                        db.LoadOptions = loadOptions;
                        var results = new Dictionary<string, Dictionary<int, List<DateTimeInterval>>>();
                        foreach (var queueId in queueIds)
                        {
                            var queue = db.GetQueue(queueId);
                            // A missing queue is logged and skipped, so it is absent from the
                            // result rather than failing the report.
                            if (queue == null)
                            {
                                ReportData.Log.Warn("No queue found with id=" + queueId);
                                continue;
                            }
                            var sessions = db.Sessions.InQueue(queueId).Between(startTime, endTime).WithState(SeekerState.Inactive);
                            var intervals = GetExpertChatIntervalsForSessions(sessions);
                            // Two queues with the same name overwrite each other's entry.
                            results[queue.Name] = intervals;
                        }

                        return results;
                    }
                    catch (Exception e)
                    {
                        Log.Error($"Exception in {e.TargetSite.Name}", e);
                        return new Dictionary<string, Dictionary<int, List<DateTimeInterval>>>();
                    }
                }
            }

            /// <summary>
            /// ToList loads the rated sessions first, so each SessionRating is built in memory from
            /// a fully loaded entity.
            /// </summary>
            public List<SessionRating> GetSessionRatings(List<int> queueIds, DateTime startTime, DateTime endTime)
            {
                using (var db = DataExtensions.GetContext())
                {
                    try
                    {
                        return db.Sessions.InQueues(queueIds)
                            .Between(startTime, endTime)
                            .WithRating()
                            .ToList().Select(s => new SessionRating(s)).ToList();
                    }
                    catch (Exception e)
                    {
                        Log.Error($"Exception in {e.TargetSite.Name}", e);
                        return new List<SessionRating>();
                    }
                }
            }

            /// <summary>
            /// Groups a queue's suggestions by their best-match tag and counts up- and down-votes
            /// cast within the window. Suggestions with no tag go under a final "Unassigned
            /// Suggestion" group.
            /// </summary>
            public List<BestMatchTagSuggestionsReport> SuggestionVotesByRoutingTag(int queueId, DateTime startTime, DateTime endTime)
            {
                var fullSuggestionsList = new List<BestMatchTagSuggestionsReport>();

                using (QMLyncDataContext db = DataExtensions.GetContext())
                {
                    try
                    {
                        // Each group is keyed by QueueBestMatchID. A separate lookup then fetches
                        // the matching join row, so there is one extra query per group.
                        foreach (var group in db.SuggestionBestMatchJoins.InQueue(queueId).GroupBy(sbmj => sbmj.QueueBestMatchID))
                        {
                            int queueBestMatchJoinId = group.Key;
                            QueueBestMatchJoin queueBestMatchJoin = db.QueueBestMatchJoins
                                               .FirstOrDefault(qbmj => qbmj.ID == queueBestMatchJoinId);

                            var suggestionList = new List<SuggestionVotes>();

                            foreach (var suggestionBestMatchJoin in group)
                            {
                                // The votes come from the suggestion's navigation collection;
                                // wrapping it with AsQueryable lets the same Between filter be
                                // applied in memory.
                                var votes = suggestionBestMatchJoin.Suggestion.SuggestionVotes.AsQueryable()
                                    .Between(startTime, endTime);

                                var upVotes = votes.Count(sg => sg.IsUpVote);
                                var downVotes = votes.Count(sg => !sg.IsUpVote);

                                suggestionList.Add(new SuggestionVotes(suggestionBestMatchJoin.Suggestion.Name, upVotes, downVotes));
                            }

                            // The label is null when no QueueBestMatchJoin with that ID exists.
                            fullSuggestionsList.Add(new BestMatchTagSuggestionsReport(queueBestMatchJoin?.BestMatch.Text, suggestionList));
                        }

                        // Get total count for suggestions with no bestmatch tag
                        if ((db.Suggestions.InQueue(queueId).WithoutBestMatchTag()).Any())
                        {
                            var suggestionList = new List<SuggestionVotes>();

                            // The Any check above and this loop each run the without-tag query, so
                            // the database is queried twice.
                            foreach (var suggestion in db.Suggestions.InQueue(queueId).WithoutBestMatchTag())
                            {
                                var votes = suggestion.SuggestionVotes.AsQueryable()
                                    .Between(startTime, endTime);

                                var upVotes = votes.Count(sg => sg.IsUpVote);
                                var downVotes = votes.Count(sg => !sg.IsUpVote);

                                suggestionList.Add(new SuggestionVotes(suggestion.Name, upVotes, downVotes));
                            }
                            fullSuggestionsList.Add(new BestMatchTagSuggestionsReport("Unassigned Suggestion", suggestionList));
                        }
                    }
                    catch (Exception e)
                    {
                        Log.Error($"Exception in {e.TargetSite.Name}", e);
                        return new List<BestMatchTagSuggestionsReport>();
                    }
                }
                // Reached only when no exception occurred; the catch returns its own empty list.
                return fullSuggestionsList;
            }

            /// <summary>
            /// Static, so every SqlReportData instance in the process shares it.
            /// </summary>
            private static readonly object ReportLogLock = new object();
            /// <summary>
            /// Increments a per-report run counter, creating the row with a count of 1 on first
            /// use. Any failure is logged and swallowed, so callers never see an exception.
            /// </summary>
            public void LogReportRequest(string report)
            {
                try
                {
                    // The lock keeps concurrent calls in this process from both reading the same
                    // count and writing back the same increment.
                    lock (ReportLogLock)
                    {
                        using (var db = DataExtensions.GetContext())
                        {
                            // SingleOrDefault throws if more than one row has this report name;
                            // the catch below logs that and nothing is saved.
                            var reportMetric = db.ReportMetrics.SingleOrDefault(rm => rm.ReportName == report);
                            if (reportMetric == null)
                            {
                                reportMetric = new ReportMetric()
                                {
                                    ReportName = report,
                                    RunCount = 1
                                };
                                db.ReportMetrics.InsertOnSubmit(reportMetric);
                            }
                            else
                            {
                                reportMetric.RunCount++;
                            }

                            // Submits either the insert or the incremented count in one call.
                            db.SubmitChanges();
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Error($"Exception in {ex.TargetSite.Name}", ex);
                }
            }

            /// <summary>
            /// Returns run counts keyed by report name. ToDictionary throws on a duplicate name,
            /// and the catch then returns an empty dictionary.
            /// </summary>
            public Dictionary<string, int> GetReportMetrics()
            {
                using (var db = DataExtensions.GetContext())
                {
                    try
                    {
                        return db.ReportMetrics.ToDictionary(rm => rm.ReportName, rm => rm.RunCount);
                    }
                    catch (Exception e)
                    {
                        Log.Error($"Exception in {e.TargetSite.Name}", e);
                        return new Dictionary<string, int>();
                    }
                }
            }
        }
    }
}
