/*
 * Nancy module for a system dashboard: one route checks OWIN authentication and redirects to a
 * client-side dashboard route, the other returns JSON status for each queue id the role provider
 * lists for the current user. Queue statuses are cached per username, built in parallel on a cache
 * miss, and sorted on every request before serialization.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Web;
using ChimeSH.Model;
using ChimeSH.Model.Dashboard;
using DataLayer;
using log4net;
using Nancy;
using Nancy.Security;
using Newtonsoft.Json;

namespace ChimeSH.Modules.Dashboard
{
	public class SystemDashboardModule : NancyModule
	{
		public SystemDashboardModule()
		{
			Get["/Home/SystemDashboard"] = SystemDashboard;
			Get["/Dashboard/GetQueues"] = GetQueues;
		}

		private object SystemDashboard(dynamic parameters)
		{
			this.RequiresMSOwinAuthentication();

			return Response.AsRedirect("~/#!/manager/systemdashboard");
		}

		private object GetQueues(dynamic parameters)
		{
			return this.TryCatchJson2((object)parameters, p =>
			{
				string username = NancyUtils.GetUsername(Context);

				// An unknown user gets the not-authenticated JSON before any cache lookup or queue
				// query.
				if (username == null)
					return this.NotAuthenticatedJson();

				DashboardCacheHelper helper = DashboardCacheHelper.Instance;

				ConcurrentBag<SystemDashQueueStatus> queues;

				var cachedQueues = helper.TryRead<ConcurrentBag<SystemDashQueueStatus>>(username);

				if (cachedQueues != null)
				{
					queues = cachedQueues;
				}
				else
				{
					List<int> roQueues = ChimeRoleProvider.GetROQueueIdsForUser(username);

					ConcurrentBag<SystemDashQueueStatus> data = new ConcurrentBag<SystemDashQueueStatus>();

					// ConcurrentBag is used because Parallel.ForEach adds from several threads at
					// once; a repeated queue id yields a repeated status entry.
					Parallel.ForEach(roQueues, queueId => data.Add(SystemDashQueueStatus.Create(queueId)));

					queues = data;

					helper.Write(username, queues, 15d);
				}

				// Bag order is unspecified, so this sort fixes the output order for both cached
				// and freshly built results.
				var sortedQueues = queues.OrderByDescending(qs => qs.QueueState).ThenBy(qs => qs.QueueEnabled);

				return NancyUtils.JsonResponse(new
				{
					data = sortedQueues.ToList()
				});
			});
		}

		private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
	}
}
