/*
 * Serves queue dashboard data and session controls over HTTP for signed-in users. Each of the
 * three GET handlers builds a cache key from the request's queue or user, start date and filter.
 * On a cache hit it returns the stored session list. Otherwise it loads sessions from
 * DashboardData, sorts them by id descending and writes them back to DashboardCacheHelper. The
 * POST handlers bind a session guid from the request body, check the caller's role (globally, per
 * queue or for the session's queue), record who acted where an expert id is found, and forward the
 * action to IpcPipes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;
using DataLayer.DTOs;
using Chime.IPC.Messages;
using log4net;
using Nancy;
using Nancy.ModelBinding;
using Nancy.Security;
using ChimeSH.Model.Dashboard;
using Chime.Enums;

namespace ChimeSH.Modules.Dashboard
{
    /// <summary>
    /// This Modules allows the user to see details about a queue.
    /// </summary>
    public class QueueDashDetailsModule : NancyModule
    {
        /// <summary>
        /// Logger named after the declaring type. The control handlers use it to record kills,
        /// completions, picks, assignments and declines together with the acting user.
        /// </summary>
        private static readonly ILog Log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// RequiresMSOwinAuthentication here covers every route registered below, so each handler
        /// has a user name that NancyUtils.GetUsername can read from Context.
        /// </summary>
        public QueueDashDetailsModule()
        {
            // So we can get the Username during GET
            this.RequiresMSOwinAuthentication();

            Get["/Dashboard/GetQueueDetails"] = GetQueueDetails;
            Get["/Dashboard/GetMonitoringDetails"] = GetMonitoringDetails;
            Get["/Dashboard/GetAgentMonitoringDetails"] = GetAgentMonitoringDetails;

            //Controls
            Post["/Dashboard/KillSession"] = KillSession;
            Post["/Dashboard/CompleteSession"] = CompleteSession;
            // The {queueId} and {agentId} segments reach the handlers as parameters.queueId and
            // parameters.agentId.
            Post["/Dashboard/{queueId}/PickSession"] = PickSession;
            Post["/Dashboard/{queueId}/DeclineSession"] = DeclineSession;
            Post["/Dashboard/{queueId}/AssignSession/{agentId}"] = AssignSession;
        }

        #region Details

        /// <summary>
        /// Queue view for managers. The request's queue id, start date and filter select the
        /// sessions, which are loaded up to the current UTC time.
        /// </summary>
        private dynamic GetQueueDetails(dynamic parameters)
        {
            return this.TryCatchJson((object)parameters, this.MinRoleJson(MaxRolePermissions.Manager, p =>
            {
                var args = new QueueDetailsParams(Request, false);

                int id = args.Id;
                // The round-trip "O" format puts the full timestamp in the key, so two requests
                // share a cache entry only when their start times match exactly; for queue 7 the
                // key is "q7" followed by that timestamp text and the filter text.
                string startDate = args.StartDate.ToString("O").Trim();
                string filter = args.Filter.ToString();

                // Load Cache
                string cacheKey = $"q{id}{startDate}{filter}";
                // TryRead gives null on a miss. A hit is returned as it is and is already sorted,
                // because only sorted lists are written to the cache.
                var cachedSessions = DashboardCacheHelper.Instance.TryRead<List<QueueSessionDetails>>(cacheKey);
                if (cachedSessions != null)
                {
                    int cachedCount = cachedSessions.Count;
                    return NancyUtils.JsonResponse(new QueueDetailsModel(cachedCount, cachedSessions));
                }

                var sessions = DashboardData.Instance.GetQueueSessionDetails(new List<int>{ args.Id }, args.StartDate, DateTime.UtcNow, args.Filter);

                // Sort by id descending
                var sortedSessions = sessions.OrderByDescending(i => i.id).ToList();
                int len = sortedSessions.Count;
                // The sorted list is cached rather than the raw one, so later hits need no
                // re-sort.
                DashboardCacheHelper.Instance.Write(cacheKey, sortedSessions, 15d);
                // Return results
                return NancyUtils.JsonResponse(new QueueDetailsModel(len, sortedSessions));
            }));
        }
        /// <summary>
        /// Passes the global AgentLevel check first, then requires at least AgentLevel in the
        /// requested queue itself; a user below that level in this queue gets NotAuthorizedJson
        /// even with a higher role elsewhere.
        /// </summary>
        private dynamic GetMonitoringDetails(dynamic parameters)
        {
            return this.TryCatchJson((object)parameters, this.MinRoleJson(MaxRolePermissions.AgentLevel, p =>
            {
                QueueDetailsParams args = new QueueDetailsParams(Request, true);
                if (ChimeRoleProvider.GetMaximumRoleForUserInQueue(NancyUtils.GetUsername(Context), args.Id) < MaxRolePermissions.AgentLevel)
                {
                    return this.NotAuthorizedJson();
                }
                return NancyUtils.JsonResponse(GetQueueMonitorDetails(args));
            }));
        }
        /// <summary>
        ///     Get Monitoring Details
        /// </summary>
        /// <returns>Count and List of Queue Sessions</returns>
        public static QueueDetailsModel GetQueueMonitorDetails(QueueDetailsParams args)
        {
            // Static, so it can be called without a module instance; it shares cache entries with
            // GetMonitoringDetails through the "m" prefix.
            int id = args.Id;
            // Only the short date goes into the key, so all start times on the same day map to one
            // entry; for queue 7 the key is "m7", the date text and the filter. Whichever request
            // fills the entry decides the list that later requests with that key receive while it
            // is cached.
            var startDate = args.StartDate.ToShortDateString().Trim();
            var cacheKey = "m" + id + startDate + args.Filter;
            var cachedSessions = DashboardCacheHelper.Instance.TryRead<List<QueueSessionDetails>>(cacheKey);
            if (cachedSessions != null)
            {
                int cachedCount = cachedSessions.Count;
                return new QueueDetailsModel(cachedCount, cachedSessions);
            }

            // Same query as GetQueueDetails: a single queue, ending at the current UTC time.
            var sessions = DashboardData.Instance.GetQueueSessionDetails(new List<int> { args.Id }, args.StartDate, DateTime.UtcNow, args.Filter);

            // Sort by id descending
            var sortedSessions = sessions.OrderByDescending(i => i.id).ToList();
            int count = sortedSessions.Count;

            DashboardCacheHelper.Instance.Write(cacheKey, sortedSessions, 15d);

            return new QueueDetailsModel(count, sortedSessions);
        }

        /// <summary>
        /// Returns sessions from every queue the signed-in agent belongs to, not from a single
        /// queue named in the request.
        /// </summary>
        private dynamic GetAgentMonitoringDetails(dynamic parameters)
        {
            return this.TryCatchJson((object)parameters, this.MinRoleJson(MaxRolePermissions.AgentLevel, p =>
            {
                var user = NancyUtils.GetUsername(Context);
                // A null username ends the request with status 400 and the text "Not Authorized".
                if (user == null)
                {
                    return this.FailureResponse("Not Authorized").WithStatusCode(HttpStatusCode.BadRequest);
                }

                var agentUri = ExpertData.Instance.GetExpertUri(user);
                // The username is resolved to an expert URI and then to that expert's queue ids,
                // which become the query's queue list.
                var queueIDs = ExpertData.Instance.GetQueueIDsForExpert(agentUri); // List<int>

                var queueNames = QueueData.Instance.QueueNames(); // Dictionary<int, string>

                QueueDetailsParams args = new QueueDetailsParams(Request, true);
                // Load Cache
                var cacheKey = "m-" + user + args.StartDate.ToShortDateString().Trim() + args.Filter;
                var cachedSessions = DashboardCacheHelper.Instance.TryRead<List<QueueSessionDetails>>(cacheKey);
                if (cachedSessions != null)
                {
                    int cachedCount = cachedSessions.Count;
                    return NancyUtils.JsonResponse(new QueueDetailsModel(cachedCount, cachedSessions));
                }

                var sessions = DashboardData.Instance.GetQueueSessionDetails(queueIDs, args.StartDate, DateTime.UtcNow, args.Filter);
                var sortedSessions = sessions.OrderByDescending(i => i.id).ToList();
                foreach (var s in sortedSessions)
                {
                    // A session whose QueueId has no entry in queueNames keeps whatever QueueName
                    // it was loaded with. Names are set before the list is cached, so cache hits
                    // carry them too.
                    if (queueNames.TryGetValue(s.QueueId, out var qName))
                    {
                        s.QueueName = qName;
                    }
                }

                int len = sortedSessions.Count;
                DashboardCacheHelper.Instance.Write(cacheKey, sortedSessions, 15d);
                // Return results
                return NancyUtils.JsonResponse(new QueueDetailsModel(len, sortedSessions));
            }));
        }

        #endregion

        #region Controls
        /// <summary>
        ///     Kill the Session. 
        ///     Marks the Session as a failure to everyone who is involved
        /// </summary>
        private dynamic KillSession(dynamic parameters)
        {
            return this.TryCatchJson((object)parameters, this.MinRoleJson(MaxRolePermissions.ReportViewer, p =>
            {
                var session = this.Bind<KillSessionPostModel>();
                // Checks the caller's role in the session's own queue, on top of the global
                // ReportViewer check; see IsReportViewerInSessionQueue.
                if (!IsReportViewerInSessionQueue(session.Guid))
                {
                    return this.NotAuthorizedJson();
                }
                string user = NancyUtils.GetUsername(Context);
                int expertID = ExpertData.Instance.GetExpertIdLoginName(user);
                Log.Warn($"Manager {user} Killing session: {session.Guid}");
                // A negative id means no expert matched the username. The kill is then not
                // attributed in the session log, but it still goes through below.
                if (expertID >= 0)
                {
                    SessionLoggingData.Instance.LogSessionKilledBy(session.Guid, expertID);
                }

                // Sent to the IPC pipe whether or not the attribution was logged; once the call
                // returns, the response is the JSON string "Success".
                IpcPipes.Instance.KillSession(session.Guid);

                return NancyUtils.JsonResponse("Success");
            }));
        }

        /// <summary>Whether the signed-in user is a report viewer in the queue of the session.</summary>
        private bool IsReportViewerInSessionQueue(string sessionGuid)
        {
            // Looks up the session by guid to find its QueueID, then compares the user's highest
            // role in that queue with ReportViewer. Like the other >= and < role checks in this
            // class, it treats higher MaxRolePermissions values as more privilege.
            return ChimeRoleProvider.GetMaximumRoleForUserInQueue(NancyUtils.GetUsername(Context), DashboardData.Instance.GetSessionDetails(sessionGuid).QueueID) >= MaxRolePermissions.ReportViewer;
        }

        /// <summary>
        ///     Complete the Session. 
        ///     Marks the Session as COMPLETE to everyone who is involved
        /// </summary>
        private dynamic CompleteSession(dynamic parameters)
        {
            return this.TryCatchJson((object)parameters, this.MinRoleJson(MaxRolePermissions.ReportViewer, p =>
            {
                var session = this.Bind<KillSessionPostModel>();
                if (!IsReportViewerInSessionQueue(session.Guid))
                {
                    return this.NotAuthorizedJson();
                }
                Log.Warn($"Completing session: {session.Guid}");
                // Unlike KillSession, completion is refused with status 400 when the session is no
                // longer open, before any logging or IPC call.
                if (!SessionLoggingData.Instance.IsSessionOpen(session.Guid))
                {
                    return this.FailureResponse("The session has ended").WithStatusCode(HttpStatusCode.BadRequest);
                }
                int expertID = ExpertData.Instance.GetExpertIdLoginName(NancyUtils.GetUsername(Context));
                // As in KillSession, a negative expert id skips attribution, but the completion is
                // still sent.
                if (expertID >= 0)
                {
                    SessionLoggingData.Instance.LogSessionCompletedBy(session.Guid, expertID);
                }

                IpcPipes.Instance.CompleteSession(session.Guid);
                return NancyUtils.JsonResponse("Success");
            }));
        }

        /// <summary>
        ///     Agent Picks the Session. Can be used. NOT FOR Managers
        /// </summary>
        private dynamic PickSession(dynamic parameters)
        {
            // The route value is converted here, outside the lambda, because MinRoleInQueueJson
            // takes the queue id as an argument to check the caller's role in that queue.
            int queueId = parameters.queueId;
            return this.TryCatchJson((object)parameters, this.MinRoleInQueueJson(queueId, MaxRolePermissions.AgentLevel, p =>
            {
                var args = this.Bind<KillSessionPostModel>();

                string user = NancyUtils.GetUsername(Context);

                int currentAgentID = ExpertData.Instance.GetExpertIdLoginName(user);

                // With no matching agent id there is nobody to give the session to, so the handler
                // answers 400 with the Failure code name before contacting the IPC pipe.
                if (currentAgentID < 0)
                {
                    Log.Error($"PickSession: No agent with username {user} found");
                    return this.FailureResponse(PickChatResultCode.Failure.ToString()).WithStatusCode(HttpStatusCode.BadRequest);
                }

                Log.Info($"{nameof(PickSession)} user {user} picking session: {args.Guid} in queue {queueId}");
                // isWeb is true when an agent picks a session for themself. AssignSession calls
                // the same method with isWeb false and the agent id from the route.
                PickChatResult pickResult = IpcPipes.Instance.PickSession(queueId, args.Guid, currentAgentID, isWeb: true);

                if (pickResult.Result == PickChatResultCode.Success)
                {
                    return this.SuccessResponse();
                }

                Log.Error($"{nameof(PickSession)}: user {user} in queue {queueId}: Could not pick session {args.Guid} - {pickResult.Result}");
                // Any result other than Success is logged and returned with status 400; the
                // message is the result code's name.
                return this.FailureResponse(pickResult.Result.ToString()).WithStatusCode(HttpStatusCode.BadRequest);
            }));
        }

        /// <summary>
        ///     Assigns the Session to an Agent.
        /// </summary>
        private dynamic AssignSession(dynamic parameters)
        {
            // Both route values are converted before the wrapper. Only queueId is used for the
            // role check, which requires Manager in that queue.
            int queueId = parameters.queueId;
            int agentId = parameters.agentId;
            return this.TryCatchJson((object)parameters, this.MinRoleInQueueJson(queueId, MaxRolePermissions.Manager, p =>
            {
                string user = NancyUtils.GetUsername(Context);
                var args = this.Bind<KillSessionPostModel>();
                // If the Agent is offline, auto fail.
                if (agentId < 0)
                {
                    return this.FailureResponse(PickChatResultCode.Failure.ToString()).WithStatusCode(HttpStatusCode.BadRequest);
                }

                Log.Info($"{nameof(AssignSession)} manager {user} assigning session: {args.Guid} to user {agentId} in queue {queueId}");
                // The session goes to the agent named in the route, not to the caller; failures
                // are reported the same way as in PickSession.
                PickChatResult pickResult = IpcPipes.Instance.PickSession(queueId, args.Guid, agentId, isWeb: false);

                if (pickResult.Result == PickChatResultCode.Success)
                {
                    return this.SuccessResponse();
                }

                Log.Error($"{nameof(AssignSession)}: manager {user} in queue {queueId}: Could not assign session {args.Guid} to user {agentId} - {pickResult.Result}");
                return this.FailureResponse(pickResult.Result.ToString()).WithStatusCode(HttpStatusCode.BadRequest);
            }));
        }

        /// <summary>
        ///     Agent Declines the Session
        /// </summary>
        private dynamic DeclineSession(dynamic parameters)
        {
            // Same queue-scoped AgentLevel check as PickSession.
            int queueId = parameters.queueId;
            return this.TryCatchJson((object)parameters, this.MinRoleInQueueJson(queueId, MaxRolePermissions.AgentLevel, p =>
            {
                var session = this.Bind<KillSessionPostModel>();
                string user = NancyUtils.GetUsername(Context);
                int currentAgentID = ExpertData.Instance.GetExpertIdLoginName(user);

                if (currentAgentID < 0)
                {
                    return this.FailureResponse(PickChatResultCode.Failure.ToString()).WithStatusCode(HttpStatusCode.BadRequest);
                }

                Log.Info($"{nameof(DeclineSession)} user {user} declining session: {session.Guid} in queue {queueId}");
                // The outcome of the decline call is not examined; success is returned whenever
                // the call completes without throwing.
                IpcPipes.Instance.DeclineSession(queueId, session.Guid, currentAgentID);

                return this.SuccessResponse();
            }));
        }
        #endregion
    }
}
