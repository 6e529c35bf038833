/*
 * Serves the dashboard's reads and writes of queues, sessions, seekers, tags, expert comments and
 * agent presence through one shared IDashboardData object. DashboardData.Instance builds a single
 * SqlDashboardData on first access and returns that same object afterwards, so callers never
 * construct it. Most public methods open their own data context in a using block, filter the
 * session or queue tables, and call ToList before the context is disposed. No deferred query
 * therefore outlives the method that built it. Many writes follow one pattern: load the row, throw
 * ArgumentException if it is missing, change fields, submit, and pass a ChangeConflictException to
 * TryResolveConflicts instead of letting it propagate. The guest comment writes then post a
 * GuestRatingSubmittedEvent, but the rating-only write posts none.
 */
using System;
using System.Collections.Generic;
using System.Data.Linq;
using System.Data.Linq.SqlClient;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Chime.Utils;
using DataLayer.Data;
using DataLayer.DTOs;
using DataLayer.DTOs.Admin;
using DataLayer.DTOs.Dashboard;
using DataLayer.DTOs.Expert;
using DataLayer.Eventing;
using log4net;
using LinqKit;
using SessionComment = DataLayer.DTOs.Expert.SessionComment;
using SessionTag = DataLayer.DTOs.Admin.SessionTag;
using QueueExpert = DataLayer.Data.QueueExpert;

namespace DataLayer
{
    /// <summary>
    /// Abstract holder for the singleton. The protected constructor means it is never created
    /// directly; callers go through Instance, and the concrete work lives in the nested
    /// SqlDashboardData.
    /// </summary>
    public abstract class DashboardData
    {
        /// <summary>
        /// The first read of this property runs the Lazy factory; every later read returns the same
        /// cached object. Lazy&lt;T&gt; built from a factory alone is thread-safe by default, so
        /// concurrent first callers still get one instance.
        /// </summary>
        public static IDashboardData Instance => Lazy.Value;

        protected DashboardData() {
        }

        /// <summary>
        /// Read only inside the Lazy factory, so its value matters just once: at the first access
        /// of Instance. Changing it after that point has no effect on the object already handed
        /// out.
        /// </summary>
        private static DataSourceType _dataSourceType = DataSourceType.SQL;

        /// <summary>
        /// The factory maps the data source type to an implementation. SQL yields SqlDashboardData,
        /// SQLite throws NotImplementedException, and any other value throws NotSupportedException.
        /// With the default thread-safety mode, Lazy&lt;T&gt; caches an exception thrown by the
        /// factory, so a failed first access fails the same way on every later access.
        /// </summary>
        private static readonly Lazy<IDashboardData> Lazy = new Lazy<IDashboardData>(() => {
            switch (_dataSourceType) {
                case DataSourceType.SQL:
                    return new SqlDashboardData();
                case DataSourceType.SQLite:
                    throw new NotImplementedException();
                default:
                    throw new NotSupportedException("DashboardData._dataSourceType = " + _dataSourceType);
            }
        });

        /// <summary>
        /// SQL-backed implementation of both dashboard interfaces. It holds no instance state, so
        /// the one shared object can serve concurrent callers. Each call creates and disposes its
        /// own context, and the entities it loads are turned into DTOs before the method returns.
        /// </summary>
        protected class SqlDashboardData : IDashboardData, IAgentAvailabilityData
        {
            /// <summary>
            /// Logger keyed to the declaring type through reflection. The two count methods use it
            /// to record an OverflowException before they return -1.
            /// </summary>
            private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

            /// <summary>
            /// Get the Queue's Status (enabled/disabled/expired), relevant properties, and calculates number of sessions
            /// Not sure this is what we want to return. Most of the @class properties in DashQueue are not used by the dashboard.
            /// </summary>
            /// <param name="queueID"></param>
            /// <returns></returns>
            public QueueStatus GetQueueStatus(int queueID) {
                // A queue that does not exist gets an ArgumentException rather than a null status.
                // Only the projected QueueTemp fields, including the count of non-archived
                // QueueExperts and the nullable license key, are read from the database.
                using (var dc = DataExtensions.GetContext()) {
                    // get the queue in which we are currently interested
                    var dbQueue = dc.Queues.Where(q => q.QueueID == queueID).Select(q => new QueueTemp {
                        QueueID = q.QueueID,
                        IsEnabled = q.IsEnabled,
                        Name = q.Name,
                        LicenseKey = q.License == null ? null : q.License.Key,
                        expertCount = q.QueueExperts.Count(qe => !qe.IsArchived)
                    }).FirstOrDefault();
                    // The null check must precede GetLicenseState, which throws
                    // ArgumentNullException on a null queue.
                    if (dbQueue == null) {
                        throw new ArgumentException($"No queue with queueId {queueID}", nameof(queueID));
                    }

                    // now that we have a queue we can start to analyze it
                    // first, see what state it is in by looking at the Queue Status and 
                    //  this queue's license
                    var queueState = GetLicenseState(dbQueue);

                    // find how many sessions this queue currently has 
                    // Linq will not effeciently aggregate calls to the data base, I've written a class to handle this
                    // to count sessions.

                    List<QueueSessionsTemp> sess = dc.Sessions.InQueue(queueID)
                                                     .After(DateTime.UtcNow.AddDays(-1)) // optimizing the sessions query
                                                     .Select(s => new QueueSessionsTemp(s)).ToList();
                    // Session rows are fetched once, already limited by the After filter to
                    // roughly the last day. The one-hour figures below are then computed in memory
                    // from that same list, with no second query.
                    QueueStatusDurations durations = new QueueStatusDurations(sess);
                    // The one-hour cut uses SessionStartTime at or after now minus one hour.
                    // Example: at 14:30 UTC a session started at 13:45 is counted in both
                    // durations, while one started at 12:00 is counted only in the full-day
                    // durations.
                    QueueStatusDurations durationsLastHour = new QueueStatusDurations(sess.Where(qs => qs.SessionStartTime >= DateTime.UtcNow.AddHours(-1)).ToList());
                    // send all the queue info back to user
                    return new QueueStatus(dbQueue, durations, durationsLastHour, queueState);
                }
            }

            /// <summary>
            /// The checks run in a fixed order, so license state outranks the enabled flag. A queue
            /// whose license expired yesterday and that is also disabled reports Expired, not
            /// Disabled. Only an unexpired license lets IsEnabled decide between Disabled and
            /// Enabled.
            /// </summary>
            private static QueueState GetLicenseState(QueueTemp dbQueue) {
                if (dbQueue == null) {
                    throw new ArgumentNullException(nameof(dbQueue));
                }
                // A null or unparseable key yields a null license, which the next check treats as
                // Expired. This also covers a queue with no License row, whose LicenseKey was
                // projected as null.
                var license = LicenseKey.Parse(dbQueue.LicenseKey);

                if (license == null) {
                    return QueueState.Expired;
                }
                // The comparison is strictly less-than against UtcNow, so a license whose
                // ExpirationDate is exactly now still counts as valid.
                if (license.ExpirationDate < DateTime.UtcNow) {
                    return QueueState.Expired;
                }

                // Written as == false, so only a false flag disables the queue; true (and null, if
                // the column is nullable) falls through to Enabled.
                if (dbQueue.IsEnabled == false) {
                    return QueueState.Disabled;
                }
                return QueueState.Enabled;
            }

            /// <summary>
            /// Returns the Queue Administrators and Managers associated to the queue 
            /// </summary>
            /// <param name="queueId"></param>
            /// <returns></returns>
            public List<DashboardQueueExpert> GetQueueExperts(int queueId) {
                using (QMLyncDataContext dc = DataExtensions.GetContext()) {
                    // The Active filter and Distinct run in SQL on Expert rows, so an expert
                    // linked to the queue more than once appears once. ToList ends the SQL part
                    // before the DashboardQueueExpert constructor runs in memory, where it may use
                    // members that have no SQL translation.
                    return dc.QueueExperts.InQueue(queueId).Active().Select(q => q.Expert).Distinct().ToList()
                        .Select(e => {
                            return new DashboardQueueExpert(e);
                        })
                        .ToList();
                }
            }

            public QueueInfo GetQueueInfo(int queueId) {
                using (QMLyncDataContext dc = DataExtensions.GetContext()) {
                    // Unlike GetQueueStatus, this loads the whole Queue entity, because QueueInfo
                    // is built from the entity itself while the context is still open.
                    Queue dbQueue = dc.GetQueue(queueId);
                    if (dbQueue == null) {
                        throw new ArgumentException("No queue with queueId " + queueId, nameof(queueId));
                    }
                    return new QueueInfo(dbQueue);
                }
            }

            public List<SessionStates> GetSessionStates(int queueId, DateTime startDate) {
                using (var dc = DataExtensions.GetContext()) {
                    // Each session is projected straight into SessionStates inside the query, then
                    // materialised before the context closes.
                    return dc.Sessions.InQueue(queueId).After(startDate).Select(s => new SessionStates(s)).ToList();
                }
            }

            public List<DateTime> GetStartTimesForSessionsBetween(int queueId, DateTime startTime,
                                                              DateTime endTime) {
                using (var dc = DataExtensions.GetContext()) {
                    // Only the start timestamps are selected, one per matching session; an empty
                    // list comes back when none fall in the range.
                    return dc.Sessions.InQueue(queueId).Between(startTime, endTime).Select(s => s.SessionStartTime)
                        .ToList();
                }
            }

            public List<string> GetSessionQuestions(int queueId, DateTime startTime,
                                                              DateTime endTime) {
                using (var dc = DataExtensions.GetContext()) {
                    // Navigates from each session to its Question row and returns the question
                    // text, one entry per session and in query order.
                    return dc.Sessions.InQueue(queueId).Between(startTime, endTime).Select(s => s.Question.Questions)
                        .ToList();
                }
            }

            /// <summary>
            /// Get details for the sessions of the given queues in the given period,
            /// fill in supplementary information
            /// and return the list to the calling function.
            /// 
            /// </summary>
            /// <param name="queueIds">The queue Ids.</param>
            /// <param name="startDate">The start date.</param>
            /// <param name="endDate">The end date.</param>
            /// <param name="filter">The constraint filter on the requested sessions.</param>
            /// <returns>List&lt;QueueSessionDetails&gt;.</returns>
            public List<QueueSessionDetails> GetQueueSessionDetails(List<int> queueIds, DateTime startDate,
                                                                  DateTime endDate,
                                                                  SessionStateFilter filter = SessionStateFilter.All) {

                // The state filter is applied before ordering, and GetTempDetails turns the
                // ordered sessions into temp records. The list is materialised, then wrapped in
                // QueueSessionDetails in memory. The default SessionStateFilter.All is passed
                // through to FilterState.
                using (var dc = DataExtensions.GetContext()) {
                    // convert the list of session integers to session objects from the database and return them as a list
                    return dc.Sessions.InQueues(queueIds).Between(startDate, endDate).FilterState(filter).OrderBy(s => s.SessionStartTime)
                        .GetTempDetails().ToList() 
                                .Select(qs => new QueueSessionDetails(qs)).ToList();
                }
            }

            /// <summary>
            /// Same pipeline as GetQueueSessionDetails, but the state filter is replaced by a check
            /// that Resolved equals false.
            /// </summary>
            public List<QueueSessionDetails> GetUnresolvedSessionDetails(List<int> queueIds, DateTime startDate,
                                                                  DateTime endDate) {
                using (var dc = DataExtensions.GetContext()) {
                    // convert the list of session integers to session objects from the database and return them as a list
                    return dc.Sessions.InQueues(queueIds).Between(startDate, endDate).Where(s => s.Resolved == false).OrderBy(s => s.SessionStartTime)
                        .GetTempDetails().ToList()
                        .Select(qs => new QueueSessionDetails(qs)).ToList();
                }
            }

            /// <summary>
            /// Mirror of GetUnresolvedSessionDetails that keeps only sessions whose Resolved equals
            /// true.
            /// </summary>
            public List<QueueSessionDetails> GetResolvedSessionDetails(List<int> queueIds, DateTime startDate,
                                                                  DateTime endDate) {
                using (var dc = DataExtensions.GetContext()) {
                    // convert the list of session integers to session objects from the database and return them as a list
                    return dc.Sessions.InQueues(queueIds).Between(startDate, endDate).Where(s => s.Resolved == true).OrderBy(s => s.SessionStartTime)
                        .GetTempDetails().ToList()
                        .Select(qs => new QueueSessionDetails(qs)).ToList();
                }
            }

            /// <summary>
            /// Sessions are materialised first, and tags are then attached in memory before the
            /// QueueSessionDetails wrappers are built.
            /// </summary>
            public List<QueueSessionDetails> GetQueueSessionDetailsWithTags(List<int> queueIds, DateTime startDate,
                                                                  DateTime endDate,
                                                                  SessionStateFilter filter = SessionStateFilter.All) {

                using (var dc = DataExtensions.GetContext()) {
                    // convert the list of session integers to session objects from the database and return them as a list 
                    var sessionDetailsTemps = dc.Sessions.InQueues(queueIds).Between(startDate, endDate).FilterState(filter).OrderBy(s => s.SessionStartTime).GetTempDetails().ToList();


                    // Loads every session-tag join in the database, with its tag text, in a single
                    // query. No queue or date filter is applied to this list, so its size follows
                    // the whole table rather than the sessions returned.
                    var sessiontags = dc.SessionTagJoins.Select(stj => new { SessionID = stj.SessionID, Tag = stj.SessionTag.Tag }).ToList();
                    // Each session gets the distinct tag texts whose join rows carry its ID. A
                    // session with no joins gets an empty sequence, not null.
                    foreach (var session in sessionDetailsTemps) {
                        var id = session.SessionID;
                        // The ID is copied into a local so the lambda compares against a plain
                        // int. The Distinct result is a deferred enumerable over the in-memory
                        // list, so it is evaluated when the tags are later read.
                        session.sessionTags = sessiontags.Where(stj => (stj.SessionID == id)).Select(stj => stj.Tag).Distinct();
                    }
                    return sessionDetailsTemps
                                .Select(qs => new QueueSessionDetails(qs)).ToList();
                }
            }
            /// <summary>
            /// Overload that takes an expression tree. The extra predicate is placed into the query
            /// after FilterState, so LINQ to SQL translates it and it runs on the server like the
            /// other filters.
            /// </summary>
            public List<QueueSessionDetails> GetQueueSessionDetailsWithTags(List<int> queueIds, DateTime startDate,
                                                                  DateTime endDate, SessionStateFilter filter, Expression<Func<Session, bool>> predicate) {

                using (var dc = DataExtensions.GetContext()) {
                    // convert the list of session integers to session objects from the database and return them as a list 
                    var sessionDetailsTemps = dc.Sessions.InQueues(queueIds).Between(startDate, endDate).FilterState(filter).Where(predicate).OrderBy(s => s.SessionStartTime).GetTempDetails().ToList();


                    // Same full load of tag joins as in the overload above; only the session
                    // filtering differs.
                    var sessiontags = dc.SessionTagJoins.Select(stj => new { SessionID = stj.SessionID, Tag = stj.SessionTag.Tag }).ToList();
                    foreach (var session in sessionDetailsTemps) {
                        var id = session.SessionID;
                        session.sessionTags = sessiontags.Where(stj => (stj.SessionID == id)).Select(stj => stj.Tag).Distinct();
                    }
                    return sessionDetailsTemps
                                .Select(qs => new QueueSessionDetails(qs)).ToList();
                }
            }

            /// <summary>
            /// Takes a compiled Func rather than an expression, which LINQ to SQL cannot translate.
            /// For that reason the sessions are fetched with ToList before the predicate runs, and
            /// every session passing the queue, date and state filters is loaded into memory first.
            /// </summary>
            public List<QueueSessionDetails> GetQueueSessionDetailsWithTags2(List<int> queueIds, DateTime startDate,
                                                              DateTime endDate, SessionStateFilter filter, Func<Session, bool> predicate) {

                using (var dc = DataExtensions.GetContext()) {
                    // convert the list of session integers to session objects from the database and return them as a list 
                    var sessionDetailsTemps = dc.Sessions.InQueues(queueIds).Between(startDate, endDate).FilterState(filter).OrderBy(s => s.SessionStartTime).ToList().Where(predicate).AsQueryable().GetTempDetails().ToList();


                    // Tag attachment is identical to the two overloads above.
                    var sessiontags = dc.SessionTagJoins.Select(stj => new { SessionID = stj.SessionID, Tag = stj.SessionTag.Tag }).ToList();
                    foreach (var session in sessionDetailsTemps) {
                        var id = session.SessionID;
                        session.sessionTags = sessiontags.Where(stj => (stj.SessionID == id)).Select(stj => stj.Tag).Distinct();
                    }
                    return sessionDetailsTemps
                                .Select(qs => new QueueSessionDetails(qs)).ToList();
                }
            }

            /// <summary>
            /// Gets the queue session details with expert declines.
            /// </summary>
            /// <param name="queueIds">The queue ids.</param>
            /// <param name="startDate">The start date.</param>
            /// <param name="endDate">The end date.</param>
            /// <returns>List&lt;QueueSessionDetails&gt;.</returns>
            public List<QueueSessionDetails> GetQueueSessionDetailsDeclined(List<int> queueIds, DateTime startDate, DateTime endDate) {
                // The result holds one row per declining session-expert record, not one per
                // session. A session two experts passed on yields two entries.
                using (var dc = DataExtensions.GetContext()) {
                    // An expert record counts as a decline when it did not participate and its
                    // reason is DECLINED, REJECTED or null. The null case includes
                    // non-participants with no recorded reason.
                    var sessionDetailsTemps = dc.Sessions
                                                .InQueues(queueIds)
                                                .Between(startDate, endDate)
                                                .SelectMany(s => s.SessionExperts)
                                                .Where(se => !se.Participated && (se.DeclineReason == DeclineReasonEnum.DECLINED || se.DeclineReason == DeclineReasonEnum.REJECTED || se.DeclineReason == null))
                                                .Select(se => new SessionDetailsTemp(se))
                                                .ToList();
                    // The SessionDetailsTemp records are built from SessionExpert rows inside the
                    // query. Here they are only wrapped.
                    return sessionDetailsTemps.Select(qs => new QueueSessionDetails(qs)).ToList();
                }
            }

            /// <summary>
            /// Gets the queue session details with network errors.
            /// </summary>
            /// <param name="queueIds">The queue ids.</param>
            /// <param name="startDate">The start date.</param>
            /// <param name="endDate">The end date.</param>
            /// <returns>List&lt;QueueSessionDetails&gt;.</returns>
            public List<QueueSessionDetails> GetQueueSessionDetailsNetworkError(List<int> queueIds, DateTime startDate, DateTime endDate) {
                // Like the declined report, this lists non-participating session-expert records,
                // one per expert. It keeps only those whose reason is UNRESPONSIVE.
                using (var dc = DataExtensions.GetContext()) {
                    var sessionDetailsTemps = dc.Sessions
                                                .InQueues(queueIds)
                                                .Between(startDate, endDate)
                                                .SelectMany(s => s.SessionExperts)
                                                .Where(se => !se.Participated && se.DeclineReason == DeclineReasonEnum.UNRESPONSIVE)
                                                .Select(se => new SessionDetailsTemp(se))
                                                .ToList();
                    return sessionDetailsTemps.Select(qs => new QueueSessionDetails(qs)).ToList();
                }
            }

            /// <summary>
            /// WithRating narrows the sessions before ordering; the rest of the pipeline matches
            /// GetQueueSessionDetails.
            /// </summary>
            public List<QueueSessionDetails> GetQueueSessionDetailsWithRating(List<int> queueIds, DateTime startDate,
                                                                  DateTime endDate) {
                using (var dc = DataExtensions.GetContext()) {
                    // convert the list of session integers to session objects from the database and return them as a list
                    return dc.Sessions.InQueues(queueIds).Between(startDate, endDate).WithRating().OrderBy(s => s.SessionStartTime)
                        .GetTempDetails().ToList() 
                        .Select(qs => new QueueSessionDetails(qs)).ToList();
                }
            }

            public List<QueueSessionDetails> GetQueueSessionDetailsWithSessionComments(List<int> queueIds, DateTime startDate,
                                                                  DateTime endDate) {
                // The session list is built first, with no state filter. Comments are then fetched
                // separately for each session.
                using (var dc = DataExtensions.GetContext()) {
                    // convert the list of session integers to session objects from the database and return them as a list 
                    var sessionDetails = dc.Sessions.InQueues(queueIds).Between(startDate, endDate).OrderBy(s => s.SessionStartTime)
                        .GetTempDetails().ToList() 
                        .Select(qs => new QueueSessionDetails(qs)).ToList();
                    // Issues one comment query per session in the result, so the number of round
                    // trips grows with the number of sessions returned.
                    foreach (var sessionRecord in sessionDetails) {
                        // Matches comments on the wrapper's id, which must therefore carry the
                        // SessionID. Only the expert's first and last name and the comment text
                        // are selected.
                        var sessionComments = dc.SessionComments.Where(c => c.SessionID == sessionRecord.id).Select(c => new {
                            Expert = c.Expert.FirstName + " " + c.Expert.LastName,
                            c.Comment
                        }).ToList();
                        // Concatenates the comments into one string, each as "First Last: text"
                        // followed by CRLF. Example: two comments give "Ann Lee: ok\r\nBo Kim:
                        // done\r\n". A session without comments keeps the empty seed string.
                        sessionRecord.CombinedSessionComments = sessionComments.Aggregate(string.Empty,
                            (s, comment) => s + comment.Expert + ": " + comment.Comment + "\r\n");
                    }

                    return sessionDetails;
                }
                  
            }

            /// <summary>
            /// Gets all the session data for the session tools
            /// </summary>
            /// <param name="sessionGuid"></param>
            /// <returns></returns>
            public SessionToolsData GetSessionData(string sessionGuid) {
                // The session is looked up by GUID, and a missing one throws before any replies
                // are read.
                using (var dc = DataExtensions.GetContext()) {
                    DataLoadOptions loadOptions = new DataLoadOptions();
                    loadOptions.LoadWith<StandardReply>(r => r.StandardReplyType); // preload standard replies for speed
                    loadOptions.LoadWith<StandardReply>(r => r.Language);
                    Session session = dc.GetSession(sessionGuid);
                    if (session == null) {
                        throw new ArgumentException(string.Format("No session with sessionGuid {0} found", sessionGuid));
                    }

                    // Standard replies are selected by the session's own queue, read through the
                    // Queue navigation property. ToList runs them before the context closes.
                    var standardReplies = dc.StandardReplies.ForQueue(session.Queue.QueueID).ToList();
                    return new SessionToolsData(session, standardReplies);
                }
            }

            /// <summary>
            /// Sets the Json used for Seeker information
            /// </summary>
            /// <param name="sessionId"></param>
            /// <param name="jsonSeekerData"></param>
            public void SetSessionSeekerDataJson(int sessionId, string jsonSeekerData) {
                // Overwrites the session's MetaData with the given JSON. That field is later
                // parsed by GetLocaleCodeFromSession, so its locale entry decides the language on
                // rating events.
                using (var dc = DataExtensions.GetContext()) {
                    var session = dc.GetSession(sessionId);
                    if (session == null) {
                        throw new ArgumentException("No session with sessionId " + sessionId, nameof(sessionId));
                    }
                    session.MetaData = jsonSeekerData;
                    // A concurrency conflict on submit is handed to TryResolveConflicts instead of
                    // reaching the caller.
                    try {
                        dc.SubmitChanges();
                    }
                    catch (ChangeConflictException) {
                        dc.TryResolveConflicts();
                    }
                }
            }
        
            /// <summary>
            /// Gets seeker information and queue-specific seeker stats. 
            /// While computing requires only integer inputs, we can only make them from strings 
            /// so that we can pass in a whole seeker and get information
            /// to fill out from the database instead of just one integer.
            /// The seeker could be a new seeker (so we can't get it by ID).
            /// </summary>
            /// <param name="seekerEmail">The seeker email.</param>
            /// <param name="queueId">(Optional) id of queue to calulate stats for</param>
            /// <returns>Seeker</returns>
            public SeekerInfo GetSeekerInfo(string seekerEmail, int queueId = -1) {
                // A queueId of -1 skips the queue check. Any other value must match an existing
                // queue or the call throws before the seeker is read.
                using (var dc = DataExtensions.GetContext()) {
                    if (queueId != -1) { // queueId is optional and we need to be able to accept null
                        if (!dc.Queues.Any(q => q.QueueID == queueId)) {
                            throw new ArgumentException("Invalid queue ID", nameof(queueId));
                        }
                    }

                    // Seekers are looked up by email. An unknown email yields a SeekerInfo built
                    // from the email alone, so first-time seekers get a result instead of an
                    // exception.
                    Seeker seeker = dc.GetSeeker(seekerEmail);
                    if (seeker == null) {
                        return new SeekerInfo(seekerEmail); // no seeker with this email, create new seeker
                    }
                    // The queueId, including -1 for no queue, is passed straight to SeekerInfo,
                    // which computes the per-queue stats.
                    return new SeekerInfo(seeker, queueId); // create seeker object with queue-specific stats
                }
            }

            /// <summary>
            /// Gets seeker information and queue-specific seeker stats. 
            /// While computing requires only integer inputs, we can only make them from strings 
            /// so that we can pass in a whole seeker and get information
            /// to fill out from the database instead of just one integer.
            /// The seeker could be a new seeker (so we can't get it by ID).
            /// </summary>
            /// <param name="seekerID">The seeker id.</param>
            /// <param name="queueId">(Optional) id of queue to calulate stats for</param>
            /// <returns>Seeker</returns>
            public SeekerInfo GetSeekerInfo(int seekerID, int queueId = -1) {
                // Unlike the email overload, an unknown ID throws, and the queueId is not checked
                // against the queue table before being passed on.
                using (var dc = DataExtensions.GetContext()) {
                    Seeker seeker = dc.GetSeeker(seekerID);
                    if (seeker == null) {
                        throw new ArgumentException("No Seeker with ID " + seekerID, nameof(seekerID));
                    }
                    return new SeekerInfo(seeker, queueId);
                }
            }

            /// <summary>
            /// Works for the overview page. Calculates how many experts
            /// are connected in a queue.
            /// </summary>
            /// <param name="queueID">The queue for which to calculate # of connecteds.</param>
            /// <returns></returns>
            public int ExpertsConnectedInQueue(int queueID) {
                // The window is the last 24 hours, measured from the moment of the call.
                using (var dc = DataExtensions.GetContext()) {
                    var oneDayBefore = DateTime.UtcNow.AddDays(-1);
                    // For each connected session, the ExpertID of its first participating
                    // SessionExpert is taken. The distinct IDs are then counted on the server.
                    // Only the first participant of each session is counted, not every expert who
                    // joined it.
                    try {
                        // gets the session experts in this queue that participated in a connected sessions
                        return dc.Sessions.InQueue(queueID).WithStateConnected().After(oneDayBefore).Select(s => s.SessionExperts.First(se => se.Participated).ExpertID).Distinct()
                            .Count(); // counts how many there are - just a number
                    }
                    catch (OverflowException ex) {
                        // An OverflowException is logged with the name of the method that raised
                        // it, and -1 is returned as an error value. Callers that show the count
                        // must treat -1 as no result, not as a count.
                        Log.Error("Exception in " + ex.TargetSite.Name, ex);
                        return -1;
                    }
                }
            }

            /// <summary>
            /// This function is called only by the queue overview. 
            /// Calculates how many sessions are occurring for a single expert in a queue.
            /// </summary>
            /// <param name="queueId"></param>
            /// <param name="expertId"></param>
            /// <returns></returns>
            public int ConnectedSessionsForExpertInQueue(int queueId, int expertId) {
                // Same 24-hour window and state filter as ExpertsConnectedInQueue, narrowed to
                // sessions that match the given expert.
                using (var dc = DataExtensions.GetContext()) {
                    var oneDayBefore = DateTime.UtcNow.AddDays(-1);
                    // -1 is returned when an OverflowException occurs; any other exception
                    // propagates.
                    try {
                        return dc.Sessions.InQueue(queueId)
                            .WithStateConnected()
                            .After(oneDayBefore)
                            .WithExpert(expertId).Count();
                    }
                    catch (OverflowException ex) {
                        Log.Error("Exception in " + ex.TargetSite.Name, ex);
                        return -1;
                    }
                }
            }

            /// <summary>
            /// Passing -1 for queueID returns start times from every queue the seeker used; any
            /// other value limits them to that queue.
            /// </summary>
            public List<DateTime> SeekerChatsOverTime(int seekerID, int queueID = -1) {
                using (var dc = DataExtensions.GetContext()) {
                    // The query is composed lazily: the queue filter is added only when asked for,
                    // and nothing runs until ToList.
                    var queryableSessions = dc.Sessions.WithSeeker(seekerID);

                    if (queueID != -1) {
                        queryableSessions = queryableSessions.InQueue(queueID);
                    }

                    return queryableSessions.Select(s => s.SessionStartTime).ToList();
                }
            }

            public void AddSeekerCommentRatingForSession(string sessionGuid, int rating, string comment) {
                // Looks the session up by GUID; the ID overload below does the same work keyed by
                // SessionID.
                using (var dc = DataExtensions.GetContext()) {
                    var session = dc.GetSession(sessionGuid);
                    if (session == null) {
                        throw new ArgumentException("No session with sessionGuid " + sessionGuid + " found");
                    }
                    // Rating and comment are both overwritten, so a second submission replaces the
                    // first.
                    session.Rating = rating;
                    session.Comment = comment;
                    try {
                        dc.SubmitChanges();
                    }
                    catch (ChangeConflictException) {
                        dc.TryResolveConflicts();
                    }

                    // The event is posted after the save attempt, including when a conflict was
                    // handed to TryResolveConflicts. Its language comes from the seeker metadata,
                    // or en-US when no locale is present.
                    var lang = GetLocaleCodeFromSession(session);
                    EventQueue.Instance.PostEvent(new GuestRatingSubmittedEvent {
                        QueueId = session.QueueID,
                        SessionId = session.SessionID,
                        Comment = comment,
                        Rating = rating,
                        LanguageCode = lang
                    });
                }
            }
            /// <summary>
            /// Same as the GUID overload but keyed by SessionID. It persists rating and comment,
            /// then posts the rating event.
            /// </summary>
            public void AddSeekerCommentRatingForSession(int sessionId, int rating, string comment) {
                using (var dc = DataExtensions.GetContext()) {
                    var session = dc.GetSession(sessionId);
                    if (session == null) {
                        throw new ArgumentException($"No session with sessionID {sessionId} found");
                    }
                    session.Rating = rating;
                    session.Comment = comment;
                    try {
                        dc.SubmitChanges();
                    }
                    catch (ChangeConflictException) {
                        dc.TryResolveConflicts();
                    }

                    var lang = GetLocaleCodeFromSession(session);
                    EventQueue.Instance.PostEvent(new GuestRatingSubmittedEvent {
                        QueueId = session.QueueID,
                        SessionId = session.SessionID,
                        Comment = comment,
                        Rating = rating,
                        LanguageCode = lang
                    });
                }
            }

            /// <summary>
            /// Stores only the comment. The event then carries whatever rating is already on the
            /// session, which may be null if the seeker never rated.
            /// </summary>
            public void AddSeekerCommentForSession(int sessionID, string comment) {
                using (var db = DataExtensions.GetContext()) {
                    var session = db.GetSession(sessionID);
                    if (session == null) {
                        throw new ArgumentException($"No session with id {sessionID} found");
                    }
                    session.Comment = comment;
                    try {
                        db.SubmitChanges();
                    }
                    catch (ChangeConflictException) {
                        db.TryResolveConflicts();
                    }

                    var lang = GetLocaleCodeFromSession(session);
                    // Reusing GuestRatingSubmittedEvent here means listeners see a comment-only
                    // update as a rating event with the stored rating.
                    EventQueue.Instance.PostEvent(new GuestRatingSubmittedEvent {
                        QueueId = session.QueueID,
                        SessionId = session.SessionID,
                        Comment = comment,
                        Rating = session.Rating,
                        LanguageCode = lang
                    });
                }
            }

            /// <summary>
            /// Returns the language/locale of the user
            /// by parsing their discretionary seeker metadata
            /// </summary>
            /// <param name="session"></param>
            /// <returns></returns>
            private static string GetLocaleCodeFromSession(Session session) {
                // Parses the session's MetaData into a dictionary and reads its locale entry.
                SeekerDataDictionary data = new SeekerDataDictionary(session.MetaData);
                string lang = data.Get("locale");
                // A missing or empty locale falls back to en-US. Example: metadata with no locale
                // key gives en-US, while one holding fr-FR returns fr-FR unchanged.
                if (string.IsNullOrEmpty(lang)) {
                    lang = "en-US";
                }

                return lang;
            }

            /// <summary>
            /// Stores the rating only; unlike the comment methods, no GuestRatingSubmittedEvent is
            /// posted here.
            /// </summary>
            public void AddSeekerRatingForSession(int sessionID, int rating) {
                using (var dc = DataExtensions.GetContext()) {
                    var session = dc.GetSession(sessionID);
                    if (session == null) {
                        throw new ArgumentException($"No session with id {sessionID} found");
                    }
                    session.Rating = rating;
                    try {
                        dc.SubmitChanges();
                    }
                    catch (ChangeConflictException) {
                        dc.TryResolveConflicts();
                    }
                }
            }

            /// <summary>
            /// The session and tag must both exist, and the tag must belong to the session's queue.
            /// Otherwise an ArgumentException is thrown before anything is written.
            /// </summary>
            public SessionTag TagSession(string sessionGuid, int tagId) {
                using (var dc = DataExtensions.GetContext()) {
                    var session = dc.GetSession(sessionGuid);
                    if (session == null) {
                        throw new ArgumentException($"No session with sessionGuid {sessionGuid} found");
                    }

                    var tag = dc.GetSessionTag(tagId);
                    if (tag == null) {
                        throw new ArgumentException("No tag with SessionTagId = " + tagId);
                    }

                    // Tags are queue-scoped. This check prevents joining a session to a tag
                    // defined for a different queue.
                    if (tag.QueueID != session.QueueID) {
                        throw new ArgumentException("Bad tag id - tag.QueueId does not match session.QueueId");
                    }

                    // Tagging is idempotent: if the join already exists nothing is inserted or
                    // submitted, yet the tag DTO is still returned as on a fresh insert.
                    if (!session.SessionTagJoins.Any(stj => stj.SessionTagID == tagId)) {
                        var stj = new SessionTagJoin {SessionID = session.SessionID, SessionTagID = tag.SessionTagID};
                        dc.SessionTagJoins.InsertOnSubmit(stj);
                        dc.SubmitChanges();
                    }
                    return new SessionTag(tag);
                }
            }

            /// <summary>
            /// Runs the same existence and queue-scope checks as TagSession, then requires that the
            /// session actually carries the tag.
            /// </summary>
            public SessionTag RemoveSessionTag(string sessionGuid, int tagId) {
                using (var dc = DataExtensions.GetContext()) {
                    var session = dc.GetSession(sessionGuid);
                    if (session == null) {
                        throw new ArgumentException($"No session with sessionGuid {sessionGuid} found");
                    }

                    var tag = dc.GetSessionTag(tagId);
                    if (tag == null) {
                        throw new ArgumentException("No tag with SessionTagId = " + tagId);
                    }

                    if (tag.QueueID != session.QueueID) {
                        throw new ArgumentException("Bad tag id - tag.QueueId does not match session.QueueId");
                    }

                    // Removing a tag the session lacks is an InvalidOperationException, unlike
                    // TagSession, which quietly accepts a repeat.
                    if (session.SessionTagJoins.All(stj => (stj.SessionTagID != tagId))) {
                        throw new InvalidOperationException("Session does not have tag " + tag.Tag);
                    }

                    // Every join row with this tag ID is deleted, so duplicate joins for the same
                    // tag are all removed by one call.
                    dc.SessionTagJoins.DeleteAllOnSubmit(session.SessionTagJoins.Where(stj => stj.SessionTagID == tagId));
                    dc.SubmitChanges();

                    return new SessionTag(tag);
                }
            }

            /// <summary>
            /// The session and expert must both exist. The new comment is stamped with CreatedAt in
            /// UTC, and UpdatedAt is not set.
            /// </summary>
            public SessionComment AddExpertComment(string sessionGuid, string commentText, int expertId) {
                using (var dc = DataExtensions.GetContext()) {
                    var session = dc.GetSession(sessionGuid);
                    if (session == null) {
                        throw new ArgumentException($"No session with sessionGuid {sessionGuid} found");
                    }

                    var expert = dc.GetExpert(expertId);
                    if (expert == null) {
                        throw new ArgumentException("No expert with ExpertId " + expertId);
                    }

                    // The fully qualified name selects the database entity, because the short name
                    // SessionComment is aliased to the DTO at the top of the file.
                    var comment = new global::DataLayer.Data.SessionComment {
                        Comment = commentText,
                        ExpertID = expert.ExpertID,
                        SessionID = session.SessionID,
                        CreatedAt = DateTime.UtcNow
                    };
                    dc.SessionComments.InsertOnSubmit(comment);
                    dc.SubmitChanges();

                    // Built after SubmitChanges, so the DTO sees the values the database assigned
                    // on insert, such as the new comment ID.
                    return new SessionComment(comment);
                }
            }

            public SessionComment EditExpertComment(string sessionGuid, int commentId, string commentText, int expertId) {
                // The checks run in order: session, comment within that session, expert, then
                // authorship. A comment ID from another session fails as not found rather than as
                // not owned.
                using (var dc = DataExtensions.GetContext()) {
                    var session = dc.GetSession(sessionGuid);
                    if (session == null) {
                        throw new ArgumentException($"No session with sessionGuid {sessionGuid} found", nameof(sessionGuid));
                    }

                    var comment = session.SessionComments.FirstOrDefault(c => (c.SessionCommentID == commentId));
                    if (comment == null) {
                        throw new ArgumentException("No comment with SessionCommentId " + commentId, nameof(commentId));
                    }

                    var expert = dc.GetExpert(expertId);
                    if (expert == null) {
                        throw new ArgumentException("No expert with ExpertId " + expertId, nameof(expertId));
                    }

                    // Only the expert who wrote the comment may edit it. Admin status gives no
                    // extra right here, unlike in DeleteExpertComment.
                    if (comment.ExpertID != expertId) {
                        throw new InvalidOperationException("Only the creator can edit a comment");
                    }

                    comment.Comment = commentText;
                    // UpdatedAt records the edit time in UTC, while CreatedAt keeps the original
                    // time.
                    comment.UpdatedAt = DateTime.UtcNow;
                    dc.SubmitChanges();

                    return new SessionComment(comment);
                }
            }

            public SessionComment DeleteExpertComment(string sessionGuid, int commentId, int expertId) {
                // Deletion rights depend on the expert's QueueExpert row for the session's queue,
                // not on authorship.
                using (var dc = DataExtensions.GetContext()) {
                    var session = dc.GetSession(sessionGuid);
                    if (session == null) {
                        throw new ArgumentException($"No session with sessionGuid {sessionGuid} found", nameof(sessionGuid));
                    }

                    var comment = session.SessionComments.FirstOrDefault(c => (c.SessionCommentID == commentId));
                    if (comment == null) {
                        throw new ArgumentException("No comment with SessionCommentId " + commentId, nameof(commentId));
                    }

                    var expert = dc.GetExpert(expertId);
                    if (expert == null) {
                        throw new ArgumentException("No expert with ExpertId " + expertId, nameof(expertId));
                    }

                    // Takes the first membership row for this expert in the queue, if any.
                    var qe = session.Queue.QueueExperts.FirstOrDefault(qe1 => qe1.ExpertID == expertId);
                    // A non-member may delete only if they are an admin. An admin who is a member
                    // is still bound by the two member checks below. Example: an admin whose queue
                    // row has IsManager false is refused.
                    if ((qe == null) && !expert.IsAdmin) {
                        throw new InvalidOperationException(
                            "Must be an administrator to delete comment if not member of queue");
                    }

                    if (qe != null) {
                        // Only a ReadOnly value equal to true blocks here.
                        if (qe.ReadOnly == true) {
                            throw new InvalidOperationException("Read-only managers cannot delete comments");
                        }
                    }

                    if (qe != null) {
                        // Only an IsManager value equal to false blocks here, so a member must
                        // pass both the read-only and the manager checks.
                        if (qe.IsManager == false) {
                            throw new InvalidOperationException("Only managers of the queue can delete comments");
                        }
                    }

                    dc.SessionComments.DeleteOnSubmit(comment);
                    dc.SubmitChanges();

                    // The DTO is built from the deleted entity after submit and reflects its last
                    // values.
                    return new SessionComment(comment);
                }
            }

            /// <summary>
            /// Sets the Resolved flag either way, so it can also reopen a session. A conflict on
            /// submit is handed to TryResolveConflicts.
            /// </summary>
            public void ResolveSession(string sessionGuid, bool isResolved) {
                using (var dc = DataExtensions.GetContext()) {
                    var session = dc.GetSession(sessionGuid);
                    if (session == null) {
                        throw new ArgumentException("No session with sessionGuid " + sessionGuid + " found",
                            nameof(sessionGuid));
                    }

                    session.Resolved = isResolved;
                    try {
                        dc.SubmitChanges();
                    }
                    catch (ChangeConflictException) {
                        dc.TryResolveConflicts();
                    }
                }
            }
            /// <summary>
            /// Same as the GUID overload but keyed by SessionID.
            /// </summary>
            public void ResolveSession(int sessionId, bool isResolved) {
                using (var dc = DataExtensions.GetContext()) {
                    var session = dc.GetSession(sessionId);
                    if (session == null) {
                        throw new ArgumentException($"No session with sessionId {sessionId} found", nameof(sessionId));
                    }

                    session.Resolved = isResolved;
                    try {
                        dc.SubmitChanges();
                    }
                    catch (ChangeConflictException) {
                        dc.TryResolveConflicts();
                    }
                }
            }


            /// <summary>
            /// Returns the seeker's other sessions, newest first. When the given session was rolled
            /// over from another session, that earlier session is added as well.
            /// </summary>
            public List<SessionDetails> GetSeekerHistory(int sessionID, int queueId = -1, bool all = false,
                                                         int count = 10) {
                using (var dc = DataExtensions.GetContext()) {
                    var session = dc.GetSession(sessionID);
                    if (session == null) {
                        throw new ArgumentException(string.Format("No session with SessionID {0}", sessionID),
                            nameof(sessionID));
                    }

                    var seekerId = session.SeekerID;

                    // The session the call was made for is excluded, so the history lists only
                    // other sessions of the same seeker.
                    var queryableSessions =
                        dc.Sessions.WithSeeker(seekerId)
                            .Where(s => s.SessionID != sessionID); // don't include the given session in the result

                    // Any queueId of 0 or below means no queue filter, unlike methods elsewhere in
                    // this class that treat only -1 that way. A positive ID for a missing queue
                    // throws.
                    if (queueId > 0) {
                        // queueId is optional in this function and we need to be able to accept null

                        // check if our queue is in the DB
                        if (dc.GetQueue(queueId) == null) {
                            throw new ArgumentException("No queue with QueueID " + queueId, nameof(queueId));
                        }

                        queryableSessions = queryableSessions.InQueue(queueId);
                    }

                    // When all is false, only the newest count sessions are kept. Example: with
                    // the default of 10, and a transferred-from session added below, up to 11
                    // entries come back.
                    if (!all) {
                        // count only specifies the number of sessions history items to return if the bool all parameter is false 
                        queryableSessions = queryableSessions.OrderByDescending(s => s.SessionStartTime).Take(count);
                    }

                    var sessionDetailsList =
                        queryableSessions.Select(s => new SessionDetails(s)).ToList();

                    // session details for this session include info about the previous (rolled over) session
                    if (session.TransferredFromSessionID != null) {
                        var previousSession = dc.GetSession(session.TransferredFromSessionID.Value);
                        if (previousSession != null) {
                            sessionDetailsList.Add(new SessionDetails(previousSession));
                        }
                    }

                    // Re-sorts in memory because the added previous session was appended at the
                    // end of the list.
                    return sessionDetailsList.OrderByDescending(hi => hi.SessionStartTime).ToList();
                }
            }

            /// <summary>
            /// Passing -1 for queueID means all queues. The sessions are materialised before the
            /// SeekerChatHistoryItem projection, and the newest-first sort runs in memory.
            /// </summary>
            public List<SeekerChatHistoryItem> GetSeekerChatHistory(int seekerID, int queueID) {
                using (var dc = DataExtensions.GetContext()) {
                    var queryableSessions = dc.Sessions.WithSeeker(seekerID);

                    if (queueID != -1) {
                        queryableSessions = queryableSessions.InQueue(queueID);
                    }

                    return
                        queryableSessions.ToList().Select(s => new SeekerChatHistoryItem(s))
                            .OrderByDescending(hi => hi.sessionStartTime).ToList();
                }
            }

            /// <summary>
            /// Returns a list of SeekerChatHistoryItems that match the keywords
            /// in the queryKeywords parameter
            /// currently applies an AND sort multiple keywords
            /// </summary>
            /// <param name="seekerID"></param>
            /// <param name="queueID"></param>
            /// <param name="queryKeywords"></param>
            /// <returns></returns>
            public List<SeekerChatHistoryItem> QuerySeekerChatHistory(int seekerID, int queueID, string queryKeywords) {
                // Filters the seeker's sessions by the keyword predicate on the server, and
                // optionally by queue. The results are sorted newest first after loading.
                using (QMLyncDataContext dc = DataExtensions.GetContext()) {

                    Expression<Func<Session, bool>> predicate = MakeSessionKeyWordPredicate(queryKeywords);

                    var queryableSessions = dc.Sessions.WithSeeker(seekerID).Where(predicate);

                    if (queueID != -1) {
                        queryableSessions = queryableSessions.InQueue(queueID);
                    }
                    return
                        queryableSessions.Select(s => new SeekerChatHistoryItem(s))
                            .ToList().OrderByDescending(hi => hi.sessionStartTime).ToList();
                }
            }

            private Expression<Func<Session, bool>> MakeSessionKeyWordPredicate(string query) {
                // The query is split on single spaces, and each piece becomes its own predicate.
                // They are combined with Or, so a session matches when any word matches. Example:
                // "refund late" matches a session whose messages contain only "late".
                var wordPredicates = query.Split(' ').Select(MakeSessionWordPredicate);
                // An ExpressionStarter with no expression yet; the first Or in the Aggregate
                // supplies the starting condition.
                ExpressionStarter<Session> predicate = PredicateBuilder.New<Session>();
                predicate =
                    wordPredicates.Aggregate(predicate,
                        (current, wPred) => (ExpressionStarter<Session>)current.Or(wPred));
                return predicate;
            }

            private Expression<Func<Session, bool>> MakeSessionWordPredicate(string keyword) {
                // GenerateLikes turns the keyword into one or more LIKE patterns, and a match on
                // any of them is enough.
                var likes = new List<string> { keyword }.GenerateLikes();

                ExpressionStarter<Session> predicate = PredicateBuilder.New<Session>();
                // Each pattern becomes an EXISTS over the session's messages using SQL LIKE with a
                // backquote as the escape character. This lets the patterns escape LIKE wildcards.
                predicate =
                    likes.Aggregate(predicate,
                        (current, l) => (ExpressionStarter<Session>)current.Or(s => s.Messages
                            .Any(m => SqlMethods.Like(m.Message1, l, '`') && m.SessionID == s.SessionID)));
                return predicate;
            }


            public SessionDetails GetSessionDetails(int sessionID) {
                // Throws for an unknown ID rather than returning null, and builds the DTO while
                // the context is still open.
                using (var dc = DataExtensions.GetContext()) {
                    var session = dc.GetSession(sessionID);
                    if (session == null) {
                        throw new ArgumentException("No session with SessionID " + sessionID, nameof(sessionID));
                    }

                    return new SessionDetails(session);
                }
            }

            public SessionDetails GetSessionDetails(string sessionGuid) {
                // GUID variant of the lookup above, with the same error on a miss.
                using (var dc = DataExtensions.GetContext()) {
                    var session = dc.GetSession(sessionGuid);
                    if (session == null) {
                        throw new ArgumentException("No session with SessionGuid " + sessionGuid, nameof(sessionGuid));
                    }

                    return new SessionDetails(session);
                }
            }

            public string GetSessionGuid(int sessionID) {
                // Maps a session ID to its GUID and throws when the ID is unknown.
                using (var dc = DataExtensions.GetContext()) {
                    var session = dc.GetSession(sessionID);
                    if (session == null) {
                        throw new ArgumentException("No session with SessionID " + sessionID, nameof(sessionID));
                    }
                    return session.SessionsGUID;
                }
            }

            /// <summary>
            /// This is read-only mode functionality for viewing the full history of a chat
            /// If the session passed in has been rolled over, the guid of the session it was transferred to is returned.
            /// Otherwise the original sessionGuid is returned.
            /// </summary>
            /// <param name="sessionGuid"></param>
            /// <returns></returns>
            public string TryGetRolloverSessionGuid(string sessionGuid) {
                // Follows TransferredToSession one step only. If that session was itself rolled
                // over again, the intermediate GUID is returned.
                using (QMLyncDataContext dc = DataExtensions.GetContext()) {
                    var session = dc.GetSession(sessionGuid);
                    if (session == null) {
                        throw new ArgumentException("No session with SessionID " + sessionGuid, nameof(sessionGuid));
                    }

                    if (session.TransferredToSession != null) {
                        return session.TransferredToSession.SessionsGUID;
                    }
                    return session.SessionsGUID;
                }
            }

            /// <summary>
            /// Select QueueSessionDetails matching certain criteria on a specific queue.
            /// </summary>
            /// <param name="queueId">The queue id.</param>
            /// <param name="seekerEmail">The seeker email.</param>
            /// <param name="sessionID">The session id.</param>
            /// <param name="start">The start time.</param>
            /// <param name="end">The end time.</param>
            /// <returns>List&lt;QueueSessionDetails&gt;.</returns>
            public List<QueueSessionDetails> SearchSessions(int queueId, string seekerEmail, int sessionID, DateTime? start, DateTime? end) {
                // A missing queue returns an empty list instead of throwing, as does a session ID
                // that belongs to a different queue.
                using (var dc = DataExtensions.GetContext()) {
                    var queue = dc.GetQueue(queueId);
                    if (queue == null) {
                        return new List<QueueSessionDetails>();
                    }

                    // Isolate a single session
                    if (sessionID > 0) {
                        var session = dc.GetSession(sessionID);
                        if ((session == null) || (session.QueueID != queueId)) {
                            return new List<QueueSessionDetails>();
                        }

                        // Expert fields come from participating SessionExpert rows only.
                        // sessionExpert and SessionExpertID take the first participant, while
                        // SessionExperts lists them all. If nobody participated, the name is null
                        // and the ID is 0.
                        return new List<QueueSessionDetails>() { new QueueSessionDetails(new SessionDetailsTemp() {
                                SeekerStatus = session.SeekerStatus,
                                ConnectedTime = session.ConnectedTime,
                                WaitTime = session.WaitTime,
                                sessionExpert =
                                    session.SessionExperts.Where(se => se.Participated)
                                        .Select(se => se.Expert.FirstName + " " + se.Expert.LastName)
                                        .FirstOrDefault(),
                                SessionExperts =
                                    session.SessionExperts.Where(se => se.Participated)
                                        .Select(se => se.Expert.FirstName + " " + se.Expert.LastName).ToList(),
                                SessionExpertID =
                                    session.SessionExperts.Where(se => se.Participated).Select(se => se.ExpertID)
                                        .FirstOrDefault(),
                                SessionID = session.SessionID,
                                SessionStartTime = session.SessionStartTime,
                                seekerName = session.Seeker.GetSeekerName(),
                                Question = session.Question.Questions,
                                SessionsGUID = session.SessionsGUID,
                                SeekerID = session.SeekerID,
                                SeekerEmail = session.Seeker.Email,
                                metaData = session.MetaData,
                                Rating = session.Rating,
                                QueueID = session.QueueID,
                                SeekerComment = session.Comment,
                                Resolved = session.Resolved,
                                Webseeker = session.IsWebSeeker.GetValueOrDefault(),
                                SessionEndTime = session.SessionEndTime,
                                RolledOverTo = session.TransferedToQueueID
                            } )};
                    }

                    // From here the filtering runs in memory over the queue's Sessions collection,
                    // so all of the queue's sessions are loaded before the filters apply.
                    IEnumerable<Session> sessionsEnumerable;
                    if (string.IsNullOrEmpty(seekerEmail)) {
                        sessionsEnumerable = queue.Sessions;
                    }
                    else {
                        sessionsEnumerable = queue.Sessions.Where(
                            s => ((s.Seeker.Email != null)
                                    && (s.Seeker.Email.ToUpperInvariant().StartsWith(seekerEmail.ToUpperInvariant()))));
                    }

                    // The start bound is inclusive.
                    if (start.HasValue) {
                        sessionsEnumerable = sessionsEnumerable.Where(s => s.SessionStartTime >= start.Value);
                    }

                    // The end bound is exclusive. Example: start 2 Jan 00:00 and end 3 Jan 00:00
                    // cover exactly one day.
                    if (end.HasValue) {
                        sessionsEnumerable = sessionsEnumerable.Where(s => s.SessionStartTime < end.Value);
                    }

                    // Sessions are sorted by start time and projected into temp records with the
                    // same fields as the single-session branch. They are then wrapped as
                    // QueueSessionDetails.
                    return sessionsEnumerable.OrderBy(s => s.SessionStartTime).ToList().Select(s => new SessionDetailsTemp() {
                        SeekerStatus = s.SeekerStatus,
                        ConnectedTime = s.ConnectedTime,
                        WaitTime = s.WaitTime,
                        sessionExpert =
                            s.SessionExperts.Where(se => se.Participated)
                                .Select(se => se.Expert.FirstName + " " + se.Expert.LastName).FirstOrDefault(),
                        SessionExperts =
                            s.SessionExperts.Where(se => se.Participated)
                                .Select(se => se.Expert.FirstName + " " + se.Expert.LastName).ToList(),
                        SessionExpertID =
                            s.SessionExperts.Where(se => se.Participated).Select(se => se.ExpertID).FirstOrDefault(),
                        SessionID = s.SessionID,
                        SessionStartTime = s.SessionStartTime,
                        seekerName = s.Seeker.GetSeekerName(),
                        Question = s.Question.Questions,
                        SessionsGUID = s.SessionsGUID,
                        SeekerID = s.SeekerID,
                        SeekerEmail = s.Seeker.Email,
                        metaData = s.MetaData,
                        Rating = s.Rating,
                        QueueID = s.QueueID,
                        SeekerComment = s.Comment,
                        Resolved = s.Resolved,
                        Webseeker = s.IsWebSeeker.GetValueOrDefault(),
                        SessionEndTime = s.SessionEndTime,
                        RolledOverTo = s.TransferedToQueueID
                    }).ToList().Select(s => new QueueSessionDetails(s)).ToList();
                }
            }

            /// <summary>
            /// Gets the dashboard agents
            /// </summary>
            /// <returns></returns>
            public List<DashboardAgent> GetDashboardAgents(int queueId) {
                // DashboardAgentList owns the new SqlDataContext it is given, and the using block
                // disposes both once the agent list has been built.
                using (var generator = new DashboardAgentList(new SqlDataContext(), queueId)) {
                    return generator.GetDashboardAgents();
                }
            }

            /// <summary>
            /// The context is created here and passed to GetResults, then disposed after the
            /// records are returned.
            /// </summary>
            public List<ExpertQueueAvailabilityRecord> AvailabilityHistoryForAgentInQueue(int queueID, int userID, DateTime start, DateTime stop) {
                using (var dataContext = new SqlDataContext()) {
                    var generator = new AgentAvailabilityHistoryGenerator(queueID, userID, start, stop);

                    return generator.GetResults(dataContext);
                }
            }

            /// <summary>
            /// Returns the agents who are registered to the queue at that time (from the queue expert table)
            /// </summary>
            /// <param name="queueId"></param>
            /// <param name="start"></param>
            /// <returns></returns>
            public List<int> AgentsInQueueAt(int queueId, DateTime start) {
                // An expert counts as a member at the given time when added at or before it and
                // not yet removed, or removed only after it. Example: added at 09:00 and removed
                // at 10:00, the expert counts at 09:00 and 09:59 but not at 10:00.
                using (var dc = new SqlDataContext()) {
                    // Distinct collapses several membership rows for the same expert into one ID.
                    return dc.Repository<QueueExpert>()
                        .Where(qe => qe.QueueID == queueId && qe.AddedTimestamp <= start && (qe.RemovedTimestamp == null || qe.RemovedTimestamp > start)).Select(qe => qe.ExpertID).Distinct().ToList();
                }
            }

            /// <summary>
            /// Uses the first participating expert of the session. It returns an empty string when
            /// nobody participated or that expert has no email, and throws when the session is
            /// missing.
            /// </summary>
            public string GetSessionExpertEmail(int sessionId) {
                using (QMLyncDataContext dataContext = DataExtensions.GetContext()) {
                    Session session = dataContext.GetSession(sessionId);
                    if (session == null) {
                        throw new ArgumentException("No session with SessionId " + sessionId, nameof(sessionId));
                    }
                    var se = session.SessionExperts.FirstOrDefault(s => s.Participated);
                    if ((se != null) && (!string.IsNullOrEmpty(se.Expert.Email))) {
                        return se.Expert.Email;
                    }
                    return string.Empty;
                }
            }

            /// <summary>
            /// Makes one availability query per agent through the shared Instance, and each call
            /// opens and disposes its own context. Only the dictionary keys, the expert IDs, are
            /// used. An empty dictionary gives an empty result.
            /// </summary>
            public Dictionary<int, List<ExpertQueueAvailabilityRecord>> PresenceHistoryForAgents(int queueId,
                Dictionary<int, Agent> agents, DateTime startTime, DateTime endTime) {
                var result = new Dictionary<int, List<ExpertQueueAvailabilityRecord>>();
                foreach (var agent in agents) {
                    result[agent.Key] = Instance.AvailabilityHistoryForAgentInQueue(queueId, agent.Key, startTime, endTime);
                }
                return result;
            }

            /// <summary>
            /// Gets the agents (Queue Experts) that belong to the queue.
            /// </summary>
            /// <param name="queueId">The queue id.</param>
            /// <returns>A map of ExpertId to Agent</returns>
            public Dictionary<int, Agent> GetAgentsInQueue(int queueId) {
                // Reads all of the queue's QueueExpert rows without the Active filter that
                // GetQueueExperts applies.
                Dictionary<int, Agent> agents;
                using (QMLyncDataContext dc = DataExtensions.GetContext()) {
                    // Distinct with a custom comparer runs in memory, after ToList, and keeps the
                    // first row for each ExpertID. This is needed because ToDictionary throws on a
                    // duplicate key.
                    agents = dc.QueueExperts.InQueue(queueId).ToList().Distinct(new QueueExpertIdComparer()).ToDictionary(
                        qe => qe.ExpertID, qe => new Agent(qe));
                }

                return agents;
            }

            /// <summary>
            /// Treats two QueueExpert rows as equal when their ExpertID matches, ignoring every
            /// other column. A null on either side compares unequal.
            /// </summary>
            private class QueueExpertIdComparer : IEqualityComparer<QueueExpert> {
                public bool Equals(QueueExpert x, QueueExpert y) {
                    if (x == null || y == null) return false;
                    return x.ExpertID == y.ExpertID;
                }

                /// <summary>
                /// Using the ExpertID as the hash keeps it consistent with Equals, so rows for the
                /// same expert always land in the same bucket.
                /// </summary>
                public int GetHashCode(QueueExpert obj) {
                    return obj.ExpertID;
                }
            }

            /// <summary>
            /// Gets the participating experts for a session.
            /// </summary>
            /// <param name="sessionId">The session id.</param>
            /// <returns></returns>
            public List<int> GetParticipatingAgentsForSession(int sessionId) {
                // Lists every participating expert ID for the session. A missing session gives an
                // empty list rather than an exception.
                using (QMLyncDataContext dc = DataExtensions.GetContext()) {
                    return
                        dc.SessionExperts.Where(se => ((se.SessionID == sessionId) && (se.Participated))).Select(se => se.ExpertID).ToList();
                }
            }

            /// <summary>
            /// Determines whether the session has already been rated.
            /// </summary>
            /// <param name="sessionId">The session id.</param>
            /// <returns></returns>
            public bool AlreadyRated(int sessionId) {
                // A session that does not exist reports false instead of throwing, and a session
                // counts as rated as soon as Rating is non-null.
                using (QMLyncDataContext dc = DataExtensions.GetContext()) {
                    var session = dc.GetSession(sessionId);
                    return (session != null) && (session.Rating != null);
                }
            }
        }
    }
}
