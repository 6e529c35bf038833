/*
 * Serves the dashboard's JSON endpoints for queue agents, queue info, status-bar stats, chart
 * data, session search, alias health and restart, and an agent's active sessions. Each handler
 * method does its work inside a TryCatchJson2 or TryCatchJson lambda. Costly lookups go through
 * CachedItem, which keys the shared DashboardCacheHelper by a CacheKeys prefix plus the queue
 * number. Because of that, the status bar and the full dashboard share the "schedule" and
 * "agentsList" entries for the same queue. Independent lookups start in parallel with Task.Run and
 * are joined with Task.WaitAll before the response is built.
 */
using ChimeSH.Model.Admin;
using ChimeSH.Model.Dashboard;
using Chime.Enums;
using Chime.FusionCharts;
using Chime.Reports.Basic;
using Chime.Settings;
using DataLayer;
using DataLayer.DTOs;
using DataLayer.DTOs.Alert;
using DataLayer.DTOs.Dashboard;
using log4net;
using Nancy;
using Nancy.Responses;
using Nancy.Security;
using QueueBot.Core;
using QueueBot.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace ChimeSH.Modules.Dashboard
{
	public class DashboardModule : NancyModule
	{
		/// <summary>
		/// Logger for this class; here it only records alias restarts.
		/// </summary>
		private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		public DashboardModule()
		{
			// Set in the constructor before any route is registered, so it applies to the whole
			// module.
			this.RequiresMSOwinAuthentication();
			// The old path answers with a 303 See Other redirect to the site root.
			Get["/QueueDashboard"] = _ => Response.AsRedirect("~/", RedirectResponse.RedirectType.SeeOther);
			// The {queue:int} constraint means a non-integer segment does not match this route.
			Get["/Dashboard/QueueAgents/{queue:int}"] = QueueAgents;
			Get["/Dashboard/QueueInfo"] = QueueInfo;
			Get["/Dashboard/GetDashboardData"] = GetDashboardData;
			Get["/Dashboard/StatusBar/{queue:int}"] = QueueStats;
			Get["/Dashboard/SearchSessionsBySeeker"] = SearchSessionsBySeeker;

			Get[@"/Dashboard/AliasStatus/{queue:int}"] = GetAliasState;
			// The alias URI arrives as a path segment, and the restart changes state, so it is a
			// POST.
			Post[@"/Dashboard/RestartAlias/{queue:int}/{uri}"] = RestartAlias;

			Get["/Dashboard/Agent/ActiveSessions/{expertId:int}"] = GetAgentActiveSessions;
			Delete["/Dashboard/Agent/ActiveSessions/{expertId:int}/{sessionId:int}"] = DeleteSessionForAgent;
			Get["/Dashboard/AgentPickingAllowed"] = AgentPickingAllowed;
		}

		private object AgentPickingAllowed(dynamic parameters)
		{
			return this.TryCatchJson2((object)parameters, p => {
				return NancyUtils.JsonResponse(new { allowed = ChimeSettings.UI.AgentPickChatAllowed });
			});
		}

		private object DeleteSessionForAgent(dynamic parameters)
		{
			// Route values are cast before entering the wrapper; the int route constraints make
			// these casts succeed.
			var expertId = (int)parameters.expertId;
			var sessionId = (int)parameters.sessionId;
			return this.TryCatchJson2((object)parameters, p => {
				var loginName = NancyUtils.GetUsername(Context);
				var adminExpert = ExpertPool.Instance.GetByLoginName(loginName);
				var agent = ExpertPool.Instance.Get(expertId);
				// Lookups run in order, agent then session, and each miss throws an
				// ArgumentException inside the wrapper.
				if (agent == null)
				{
					throw new ArgumentException(string.Format("No agent with agent ID {0}", expertId), "expertId");
				}
				var session = agent.ActiveSessions.FirstOrDefault(s => s.SessionID == sessionId);
				if (session == null)
				{
					throw new ArgumentException(string.Format("No session for agent {0} with session id: {1}", expertId, sessionId), "sessionId");
				}
				//agents can terminate their own sessions
				//supers may terminate a session on behalf of any other agent in that queue
				//everyone else receives not authorized json
				if (adminExpert == null)
				{
					return this.NotAuthorizedJson();
				}
				// Example: admin ID 7 ending agent 7's session passes at any role, while admin 7
				// ending agent 9's session needs at least SUPER in that session's queue.
				if (adminExpert.ID != expertId && ChimeRoleProvider.GetMaximumRoleForUserInQueue(loginName, session.QueueID) < ObjectRole.SUPER)
				{
					return this.NotAuthorizedJson();
				}
				// The agent's concurrent-chat count is updated with reason TERMINATED and a no-op
				// callback before the queue process is told over IpcPipes to leave the chat.
				agent.IncrementCurrentSeekerCount(args => { }, session.QueueID, session.SessionID, ConcurrentChatChangeReason.TERMINATED);
				IpcPipes.Instance.LeaveChat(session.QueueID, string.Empty, sessionId, agent);
				return this.SuccessResponse();
			});
		}

		private object GetAgentActiveSessions(dynamic parameters)
		{
			return this.TryCatchJson2((object)parameters, p =>
			{
				int id = (int)parameters.expertId;
				var expert = ExpertPool.Instance.Get(id);
				var sessions = expert?.ActiveSessions;
				var queues = DataLayer.QueueData.Instance.GetQueues();
				// Fills display fields on each session: QueueName is null if no queue matches, and
				// State is "Unknown" when SessionCache has no state.
				foreach (var session in sessions)
				{
					session.QueueName = queues.FirstOrDefault(q => q.id == session.QueueID)?.name;
					session.State = SessionCache.Instance.GetSessionState(session.QueueID, session.SessionID)?.ToString() ?? "Unknown";
				}
				return NancyUtils.JsonResponse(sessions);
			});
		}

		private object QueueAgents(dynamic parameters)
		{
			return this.TryCatchJson2((object)parameters, p => {
				int queue = (int)parameters.queue;
				// Uses its own key, "agents" plus the queue (e.g. "agents12"), cached for 15
				// seconds; this is separate from CachedItem's "agentsList12".
				var agents = DashboardCacheHelper.Instance.TryRead<List<DashboardAgent>>("agents" + queue.ToString());
				if (agents == null)
				{
					agents = DashboardData.Instance.GetDashboardAgents(queue);
					DashboardCacheHelper.Instance.Write("agents" + queue.ToString(), agents, 15);
				}
				foreach (DashboardAgent agent in agents)
				{
					// Runs on every request, including when the list came from the cache.
					QueueDashGenerator.FixupAgentInQueue(agent, queue);
				}
				// Ascending order puts agents whose available value is 0 first; QueueStats counts
				// that same value as AgentCount.
				agents = agents.OrderBy(a => a.available).ThenBy(a => a.name).ToList();
				return NancyUtils.JsonResponse(agents);
			});
		}
		private object QueueInfo(dynamic parameters)
		{
			return this.TryCatchJson2((object)parameters, p =>
			{
				// queueId falls back to -1 when the query parameter is absent.
				var queueId = NancyUtils.GetQueryParam(base.Request, "queueId", -1);
				var key = DataLayer.QueueData.Instance.LicenceKey(queueId);
				// When parsing yields null, AlertingEnabled below falls back to false.
				Chime.Utils.LicenseKey license = Chime.Utils.LicenseKey.Parse(key);

				// The cast reaches GetQueueInfo through the IAgentAvailabilityData interface.
				var queueInfo = ((IAgentAvailabilityData)DashboardData.Instance).GetQueueInfo(queueId);

				return NancyUtils.JsonResponse(new
				{
					Name = queueInfo.Name,
					Description = queueInfo.Description,
					QueueID = queueId,
					AlertingEnabled = license?.AlertingEnabled ?? false
				});
			});
		}
		private object QueueStats(dynamic parameters)
		{
			return this.TryCatchJson2((object)parameters, p =>
			{
				var queue = (int)parameters.queue;
				var generator = new QueueDashGenerator(DashboardData.Instance, ExpertPool.Instance);

				// Four lookups run in parallel, each cached for the default 30 seconds under its
				// own prefix plus the queue.
				var statusTask = Task.Run(() => CachedItem(queue, CacheKeys.Status, () => DashboardData.Instance.GetQueueStatus(queue)));
				var scheduleTask = Task.Run(() => CachedItem(queue, CacheKeys.Schedule, () => QueueDashGenerator.GetTodaysSchedule(queue, EngineData.Instance)));
				var agentsTask = Task.Run(() => CachedItem(queue, CacheKeys.Agents, () => generator.GetDashboardAgents(queue)));
				// A null Username becomes "", so a non-null value is stored and later reads count
				// as cache hits.
				var uriTask = Task.Run(() => CachedItem(queue, CacheKeys.QueueUri, () => AlertData.Instance.GetLoginCredentialsForQueue(queue).Username ?? ""));

				// If any task throws, WaitAll raises an AggregateException, which then surfaces
				// inside the wrapper.
				Task.WaitAll(statusTask, scheduleTask, agentsTask, uriTask);
				var status = statusTask.Result;

				// Waiting and connection counts, queue state and script status are read live each
				// call rather than cached.
				return NancyUtils.JsonResponse(new
				{
					AverageDuration = new ShittyTimespan(status.AverageDuration),
					AverageWait = new ShittyTimespan(status.AverageWait),
					AgentCount = agentsTask.Result.Count(a => a.available == 0),
					AgentsTotal = agentsTask.Result.Count,
					WaitingCount = SessionCache.Instance.WaitingSessionCount(queue),
					ConnectionCount = SessionCache.Instance.ConnectedSessionCount(queue),
					QueueState = GetQueueState(queue),
					ScriptRunning = QueueController.IsQueueProcessRunning(queue),
					IsEnabled = status.IsEnabled,
					DashSchedule = scheduleTask.Result,
					QueueUri = uriTask.Result,
				});
			});
		}

		/// <summary>
		/// Returns -1 when the queue process is not running, 1 when it is running and online, and 0
		/// when it is running but offline.
		/// </summary>
		private static int GetQueueState(int queue)
		{
			if (!QueueController.IsQueueProcessRunning(queue))
			{
				return -1;
			}
			return QueueController.IsQueueOnline(queue) ? 1 : 0;
		}

		private object GetDashboardData(dynamic parameters)
		{
			return this.TryCatchJson((object)parameters, p =>
			{
				var queueId = NancyUtils.GetQueryParam(base.Request, "queueId", -1);
				var startTime = NancyUtils.GetQueryParamUTC(base.Request, "start");
				// Drops the seconds, e.g. 10:15:42 becomes 10:15:00; milliseconds are left as they
				// are.
				startTime = startTime.AddSeconds(-startTime.Second);
				var endTime = NancyUtils.GetQueryParamUTC(base.Request, "stop");
				var generator = new QueueDashGenerator(DashboardData.Instance, ExpertPool.Instance);

				// Cache keys hold only the queue, not start or stop, so within the timeout a
				// cached result from an earlier range is returned. Connections keep 30 seconds,
				// while traffic and the ASA chart keep 600.
				var sessionsDataTask = Task.Run(() => CachedItem(queueId, CacheKeys.Connections, () => generator.QueueSessions(queueId, startTime)));
				var trafficTask = Task.Run(() => CachedItem(queueId, CacheKeys.Traffic, () => generator.QueueTraffic(queueId, startTime, endTime), 600));
				var asaChartTask = Task.Run(() => CachedItem(queueId, CacheKeys.AsaChart, () => new ASAOverTime().GetASAOverTime(queueId, startTime, endTime, null, false), 600));
				var scheduleTask = Task.Run(() => CachedItem(queueId, CacheKeys.Schedule, () => QueueDashGenerator.GetTodaysSchedule(queueId, EngineData.Instance)));
				var agentsTask = Task.Run(() => CachedItem(queueId, CacheKeys.Agents, () => generator.GetDashboardAgents(queueId)));
				Task.WaitAll(sessionsDataTask, trafficTask, asaChartTask, scheduleTask, agentsTask);

				var agents = GetActiveChatCountAgents(agentsTask);
				var dashboardData = new
				{
					SessionsArray = new { data = sessionsDataTask.Result.ChartData },
					TrafficArray = new { data = trafficTask.Result },
					AsaChart = asaChartTask.Result, //Chart type
					Agents = agents,
					InProgressCount = sessionsDataTask.Result[SessionState.INT] + sessionsDataTask.Result[SessionState.EXT],
					Scheduled = scheduleTask.Result,
				};
				return NancyUtils.JsonResponse(dashboardData);
			});
		}

		/// <summary>
		/// Takes one snapshot of (SessionID, CurrentState) pairs for all cached sessions. Each
		/// agent with a pool entry is reconciled against it, and CurrentSeekerCount is copied into
		/// activeCount; agents without a pool entry keep their cached count.
		/// </summary>
		private static List<DashboardAgent> GetActiveChatCountAgents(Task<List<DashboardAgent>> agents)
		{
			List<DashboardAgent> result = agents.Result;
			var cachedSessions = SessionCache.Instance.AllSessions.Select(s => Tuple.Create(s.SessionID, s.CurrentState)).ToList();
			foreach (var agent in result)
			{
				var expert = ExpertPool.Instance.Get(agent.id);
				if (expert != null)
				{
					expert.Reconcile(cachedSessions);
					agent.activeCount = expert.CurrentSeekerCount;
				}

			}
			return result;
		}

		private object SearchSessionsBySeeker(dynamic parameters)
		{
			return this.TryCatchJson2((object)parameters, p =>
			{
				var queueID = NancyUtils.GetQueryParam(base.Request, "queueId", -1);
				// Read without a default, so email is null when absent.
				string email = base.Request.Query["email"];
				// sessionID defaults to -1; start and stop stay empty when they are not supplied.
				var sessionID = NancyUtils.GetQueryParam(base.Request, "sessionID", -1);
				var start = NancyUtils.GetQueryParamUTCMaybe(Request, "start");
				var stop = NancyUtils.GetQueryParamUTCMaybe(Request, "stop");
				var sessions = DashboardData.Instance.SearchSessions(queueID, email, sessionID, start, stop);

				// Pairs the result count with the sessions themselves.
				var result = new QueueDetailsModel(sessions.Count, sessions);
				return NancyUtils.JsonResponse(result);
			});
		}

		private object GetAliasState(dynamic parameters)
		{
			return this.TryCatchJson2((object)parameters, p => NancyUtils.JsonResponse(QueueController.GetAliasHealth((int)parameters.queue)));
		}

		private object RestartAlias(dynamic parameters)
		{
			return this.TryCatchJson2((object)parameters, p => {
				string alias = (string)parameters.uri;
				int queue = (int)parameters.queue;
				// Only SUPER or above in this queue may restart; the check runs before any
				// credentials are read.
				if (ChimeRoleProvider.GetMaximumRoleForUserInQueue(NancyUtils.GetUsername(Context), queue) < ObjectRole.SUPER)
				{
					return this.NotAuthorizedJson();
				}
				var credentials = AlertData.Instance.GetAliasCredsFor(alias);
				var validationResult = new ValidateDispatcherModel
				{
					domain = credentials.Domain,
					sip = credentials.Uri,
					password = credentials.ClearPassword,
					platformType = PlatformTypes.CUSTOM,
					server = credentials.ServerFQDN,
					username = credentials.Username
				}.Validate().Result;
				// Newlines become <br/> so the message shows on separate lines; success requires
				// the exact text "Success".
				validationResult = validationResult.Replace(Environment.NewLine, "<br/>");
				var successful = validationResult.Equals("Success");
				var response = this.SuccessFailResponse(successful, validationResult, null);
				if (!successful)
				{
					// On a failed validation the message goes back with 400 Bad Request and no
					// restart is sent.
					response = response.WithStatusCode(HttpStatusCode.BadRequest);
					return response;
				}
				Log.Debug($"Restarting alias {alias} for queue {queue}");
				IpcPipes.Instance.RestartAlias(queue, alias);
				return this.SuccessResponse();
			});
		}

		/// <summary>
		/// Builds the key from the prefix and queue, e.g. "traffic" and 12 give "traffic12". A
		/// cache hit is returned as is; on a miss, lookup runs and its result is written for
		/// timeoutSeconds (default 30).
		/// </summary>
		public static T CachedItem<T>(int queue, string cacheKey, Func<T> lookup, int timeoutSeconds = 30) where T : class
		{
			var key = cacheKey + queue.ToString();
			var item = DashboardCacheHelper.Instance.TryRead<T>(key);
			if (item != null)
			{
				return item;
			}

			item = lookup();
			DashboardCacheHelper.Instance.Write(cacheKey + queue.ToString(), item, timeoutSeconds);
			return item;
		}

		/// <summary>
		/// Cache key prefixes; CachedItem appends the queue number to each one.
		/// </summary>
		public static class CacheKeys
		{
			public const string Connections = "connections";
			public const string Traffic = "traffic";
			public const string AsaChart = "asaChart";
			public const string Schedule = "schedule";
			public const string Agents = "agentsList";
			public const string Status = "status";
			public const string AgentCount = "agentCount";
			public const string QueueUri = "QueueUri";
		}
	}
}
