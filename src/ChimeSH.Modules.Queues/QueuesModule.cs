/*
 * Exposes HTTP routes that list, read, create, archive and restart queues and report whether a
 * queue is online. The constructor requires OWIN authentication for the whole module. Every
 * handler except IsQueueOnline runs its work inside TryCatchJson2, and some also pass it through a
 * role check first. Stored queue data comes from the QueueData, AdminData and BestMatchData
 * singletons, while live running state comes from QueueController.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Chime.Enums;
using Chime.Settings;
using DataLayer;
using DataLayer.DTOs;
using DataLayer.DTOs.Queue;
using log4net;
using Nancy;
using Nancy.ModelBinding;
using Nancy.Security;

namespace ChimeSH.Modules.Queues
{
	public class QueuesModule : NancyModule
	{
		private static readonly ILog Log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

		public QueuesModule()
		{
			// Called in the constructor, so the authentication requirement covers every route
			// registered below.
			this.RequiresMSOwinAuthentication();
			
			Get["/Queues"] = QueueList;
			Get["/Queue/options"] = GetAvailableQueueOptions;
			Get["/Queue/{id}"] = GetQueue;
			Post["/Queue"] = CreateQueue;
			Delete["/Queue/{id}"] = DeleteQueue;
			Post["/Queue/{id}/Restart"] = RestartQueue;
			Get["/Queues/IsQueueOnline"] = IsQueueOnline;
		}
		
		private object GetAvailableQueueOptions(object parameters)
		{
			return this.TryCatchJson2(parameters, this.MinRoleJson(MaxRolePermissions.Create, o =>
			{
				// Only the first language returned by GetChimeLanguages is sent, or null when
				// there are none.
				var response = new
				{
					clientLanguages = AdminData.Instance.GetChimeLanguages().FirstOrDefault(),
					licenses = AdminData.Instance.GetFreeLicenses(),
					WebClients = AdminData.Instance.GetWebClientModels(),
					systemDispatcherId = QueueData.Instance.GetDummyDispatcherID(),
					IsVirtualAgentGloballyActive = ChimeSettings.VirtualAgent.EnableVirtualAgents
				};
				return NancyUtils.JsonResponse(response);
			}));
		}

		private object QueueList(object parameters)
		{
			return this.TryCatchJson2(parameters, p =>
			{
				var user = NancyUtils.GetUsername(Context);
				if (user == null)
					return this.NotAuthenticatedJson();

				var queueIds = ChimeRoleProvider.GetRWQueueIdsForUser(user);

				// first pull back just the data for the queues we know we can view
				var queuesWePublish = QueueData.Instance.GetQueueGridData(queueIds);

				// Each row's QueueState is replaced with the live online flag from
				// QueueController.
				for (var i = 0; i < queuesWePublish.Count(); i++)
				{
					queuesWePublish[i].QueueState = QueueController.IsQueueOnline(queuesWePublish[i].id);
				}

				// Online queues come first because true sorts after false and the order is
				// descending; within each state, rows are then ordered by isEnabled ascending.
				var sortedQueues = queuesWePublish.OrderByDescending(q => q.QueueState).ThenBy(q => q.isEnabled);

				return NancyUtils.JsonResponse(sortedQueues);
			});
		}

		private object GetQueue(object parameters)
		{
			// The id starts from the query string, with -1 when it is absent, and a route value
			// replaces it when one is present.
			int id = NancyUtils.GetQueryParam(Request, "id", -1);
			if (((dynamic)parameters).id != null)
			{
				id = ((dynamic)parameters).id;
			}

			return this.TryCatchJson2(parameters, p =>
			{
				QueueSettings queueObject = QueueData.Instance.GetQueueSettings(id);
				RoutingSettings routingSettings = QueueData.Instance.GetRoutingSettingsForQueue(id);
				var isOnline = QueueController.IsQueueOnline(queueObject.id);

				var queueSettings = new
					{
						name = queueObject.name,
						description = queueObject.description,
						backRoutingTags = BestMatchData.Instance.GetQueueRoutingTags(id),
						RoutingTagDisplay = routingSettings.RoutingTagDisplay,
						publisherLabel = queueObject.PublishedPublicly,
						ownerName = queueObject.dispatcher.name,
						schedule = queueObject.schedule,
						clients = queueObject.AvailableClients,
						enabled = queueObject.isEnabled,
						isOnline = isOnline
					
					};

				return NancyUtils.JsonResponse(queueSettings);
			});
		}

		private object CreateQueue(object parameters)
		{
			return this.TryCatchJson2(parameters, this.MinRoleJson(MaxRolePermissions.Assign, p =>
			{
				var queueBasicInfo = this.Bind<QueueBasicSettings>();
												
				var username = NancyUtils.GetUsername(Context);
				var userUri = ExpertData.Instance.GetExpertUri(username);

				// The new queue is created with the caller's expert URI, and its returned id is
				// needed by the next call.
				var newQueueId = QueueData.Instance.CreateQueue(queueBasicInfo, userUri);

				QueueData.Instance.AssignInitialQueueWebClient(newQueueId);

				return NancyUtils.JsonResponse(new { success = true, queueId = newQueueId });
			}));
		}

		private object DeleteQueue(object parameters)
		{
			return this.TryCatchJson2(parameters, this.MinRoleJson(MaxRolePermissions.Assign, (p =>
			{
				// The queue is archived first, then the ACL cache is cleared so permission lookups
				// are rebuilt, and only then is the running instance shut down.
				QueueData.Instance.ArchiveQueue(((dynamic)parameters).id);
				ChimeRoleProvider.ClearAclCache();
				QueueController.ShutdownQueue(((dynamic)parameters).id);
				return this.SuccessResponse();
			})));
		}

		private object IsQueueOnline(object parameters)
		{
			try
			{
				var id = NancyUtils.GetQueryParam(Request, "id", -1);
				// A missing or negative id short-circuits to false without calling
				// QueueController, and the result is a raw bool rather than a JSON response.
				return (id >= 0) && QueueController.IsQueueOnline(id);
			}
			catch (Exception e)
			{
				Log.Error("Exception in " + e.TargetSite.Name, e);
				return false;
			}
		}

		private object RestartQueue(object parameters)
		{
			// The id is read before the role check because MinRoleInQueueJson needs it, so a
			// failed conversion here is not caught by TryCatchJson2.
			int queueId = ((dynamic)parameters).id;
			return this.TryCatchJson2(parameters, this.MinRoleInQueueJson(queueId, MaxRolePermissions.EditFull, p =>
			{
				Log.DebugFormat("Going to bounce queue {0} to restart", queueId);
				QueueController.BounceQueue(queueId);

				return this.SuccessResponse();
			}));
		}
	}
}
