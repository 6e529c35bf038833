using Chime.DirectoryServices;
using Chime.Interviews;
using Chime.IPC;
using Chime.ReportUtilities;
using Chime.Settings;
using ChimeSH.Modules.Dashboard;
using DataLayer;
using DataLayer.DTOs.Dashboard;
using DataLayer.DTOs.Expert;
using log4net;
using Nancy;
using Nancy.IO;
using Nancy.ModelBinding;
using QueueBot;
using QueueBot.Core;
using System;
using System.Linq;
using System.Reflection;

namespace ChimeSH.Modules.API
{
    /// <summary>
    /// Read-only JSON endpoints. Routes are registered in the constructor; query values come from
    /// the query string, and {…} values come from the route.
    /// </summary>
    public class ApiModule : NancyModule
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public ApiModule()
        {
            Get["/Api/IsQueueAvailable"] = IsQueueAvailable;
            Get["/Api/GetQueueWaitTime"] = GetQueueWaitTime;
            Get["/Api/GetQueueInfo"] = GetQueueInfo;
            Get["/Api/GetQueueOutages"] = GetQueueOutages;
            Get["/Api/GetAllOutages"] = GetAllOutages;
            Get["/API/GetSessionData"] = GetSessionData;
            Get["/API/GetQueues"] = GetQueues;
            Get["/API/GetWebClients"] = GetWebClients;
            Get["/Api/Queues/{expertUri}/uris"] = GetQueueUrisForExpert;
            // The :int constraint means a non-numeric id does not match this route.
            Get["/Api/QueueAgents/{id:int}"] = GetQueueAgents;
            Get["/Api/AgentPresence/{sip}"] = GetAgentPresence;
            Get["/Api/GetAllSkillTags"] = GetAllSkillTags;
            Get["/Api/GetAgentSkillTags/{sip}"] = GetAgentSkillTags;
            // QueueID here is a route segment, read from parameters, not from the query string.
            Get["/Api/GetQueueSkillTags/{QueueID}"] = GetQueueSkillTags;
        }

        private object GetQueueUrisForExpert(object parameters)
        {
            return this.TryCatchJson(parameters, p =>
            {
                // The address is taken from the route capture, not from the p argument.
                var email = (string)((dynamic)parameters).expertUri;
                return NancyUtils.JsonResponse(ExpertData.Instance.GetQueueURIsForExpert(email));
            });
        }

        private object IsQueueAvailable(object parameters)
        {
            try
            {
                // A missing queueID becomes -1 and is passed on unchecked.
                var queueID = NancyUtils.GetQueryParam(Request, "queueID", -1);
                return NancyUtils.JsonResponse(new
                {
                    availableStatus = QueueController.IsQueueOnline(queueID)
                });
            }
            catch (Exception ex)
            {
                // On failure the exception message becomes the JSON payload in place of the result
                // object, so clients see two response shapes.
                Log.Error("Exception in " + ex.TargetSite.Name, ex);
                return NancyUtils.JsonResponse(ex.Message);
            }
        }

        private object GetQueueWaitTime(object parameters)
        {
            try
            {
                var queueID = NancyUtils.GetQueryParam(Request, "queueID", -1);
                // qs is used without a null check; any failure falls to the catch below.
                var qs = DashboardData.Instance.GetQueueStatus(queueID);
                return NancyUtils.JsonResponse(new
                {
                    averageWait = qs.AverageWait,
                    longestWait = qs.LongestWait
                });
            }
            catch (Exception ex)
            {
                Log.Error("Exception in " + ex.TargetSite.Name, ex);
                return NancyUtils.JsonResponse(ex.Message);
            }
        }

        private object GetQueueInfo(object parameters)
        {
            try
            {
                var queueID = NancyUtils.GetQueryParam(Request, "queueID", -1);
                var qs = DashboardData.Instance.GetQueueStatus(queueID);
                // Figures come from several sources read one after another, so availability and
                // counts may not agree with each other.
                return NancyUtils.JsonResponse(new
                {
                    queueID = qs.QueueID,
                    queueName = qs.Name,
                    available = QueueController.IsQueueOnline(queueID),
                    agentCount = AvailableAgentCountForQueue(queueID),
                    averageWait = qs.AverageWait,
                    longestWait = qs.LongestWait,
                    waitingSessions = SessionCache.Instance.WaitingSessionCount(queueID),
                    activeSessions = SessionCache.Instance.ConnectedSessionCount(queueID)
                });
            }
            catch (Exception ex)
            {
                Log.Error("Exception in " + ex.TargetSite.Name, ex);
                return NancyUtils.JsonResponse(ex.Message);
            }
        }

        /// <summary>
        /// Counts experts in the queue who are not disabled there, are in the pool and are
        /// Available. An expert missing from the pool counts as unavailable.
        /// </summary>
        private static int AvailableAgentCountForQueue(int queue)
        {
            // ToList copies the cached sequence, so RemoveAll below never alters the cached list.
            var expertsInQueue = DashboardModule.CachedItem(queue, DashboardModule.CacheKeys.AgentCount, () => QueueData.Instance.GetExpertsInQueue(queue), 30)
                .ToList();

            expertsInQueue.RemoveAll(a => QueueController.IsExpertDisabledInQueue(queue, a.id));

            var available = 0;
            foreach (var expert in expertsInQueue)
            {
                var agent = ExpertPool.Instance.Get(expert.id);
                if(agent != null && agent.Available)
                {
                    available++;
                }
            }
            return available;
        }

        private object GetQueues(object parameters)
        {
            return this.TryCatchJson2(parameters, p =>
            {
                // Deferred LINQ query: the per-queue lookups run when the sequence is enumerated,
                // not here.
                return NancyUtils.JsonResponse(
                    from q in QueueData.Instance.GetQueues()
                    select new
                    {
                        id = q.id,
                        name = q.name,
                        description = q.description,
                        isQueueEnabled =  q.isEnabled == QueueState.Enabled,
                        isDirectoryEnabled = QueueController.IsQueueOnline(q.id),
                        doWrapupAtQueueLevel =  AdminData.Instance.GetWebClientForQueue(q.id),
                        dispatcherUri = q.dispatcherUri
                    });
            });
        }

        private object GetWebClients(object parameters)
        {
            return this.TryCatchJson2(parameters, p =>
            {
                var webClients = AdminData.Instance.GetWebClientModels();
                return NancyUtils.JsonResponse(
                    (from wc in webClients
                     select new
                     {
                         id = wc.WebClientID,
                         name = wc.Name,
                         optimal = wc.UsePrechatForm
                     }).ToList()
                     );
            });
        }

        private object GetQueueOutages(object parameters)
        {
            try
            {
                var queueID = NancyUtils.GetQueryParam(Request, "queueID", -1);
                return NancyUtils.JsonResponse(OutageData.Instance.GetOutagesForQueue(queueID));
            }
            catch (Exception ex)
            {
                Log.Error("Exception in " + ex.TargetSite.Name, ex);
                return NancyUtils.JsonResponse(ex.Message);
            }
        }

        private object GetAllOutages(object parameters)
        {
            try
            {
                return NancyUtils.JsonResponse(OutageData.Instance.GetAllOutages());
            }
            catch (Exception ex)
            {
                Log.Error("Exception in " + ex.TargetSite.Name, ex);
                return NancyUtils.JsonResponse(ex.Message);
            }
        }

        private object GetSessionData(object parameters)
        {
            try
            {
                // sessionID is bound from the request values.
                var model = this.Bind<ChimeSH.Model.API.SessionAPIModel>();
                return NancyUtils.JsonResponse(APIData.Instance.GetSessionData(model.sessionID));
            }
            catch (Exception ex)
            {
                Log.Error("Exception in " + ex.TargetSite.Name, ex);
                return NancyUtils.JsonResponse(ex.Message);
            }
        }

        private object GetQueueAgents(object parameters)
        {
            return this.TryCatchJson2(parameters, p =>
            {
                // -1 is the fallback when the captured id is null.
                var queueId = ((dynamic)parameters).id ?? -1;

                return NancyUtils.JsonResponse(
                    QueueData.Instance.GetExpertsInQueue(queueId));
            });
        }

        private object GetAgentPresence(object parameters)
        {
            // Read outside the try, so an error here is not turned into the "No user found" reply.
            var sip = ((dynamic)parameters).sip ?? "";

            try
            {
                var expertId = AdminData.Instance.GetExpertID(sip);
                var details = ExpertData.Instance.GetExpertDetails(expertId);
                var user = AdminData.Instance.GetExpert(expertId);

                var activeSessionCount = 0;
                // "Unknown" is kept when the expert is not in the pool, which forces canSendAction
                // to false.
                var presenceState = "Unknown";

                var e = ExpertPool.Instance.Get(expertId);
                if (e != null)
                {
                    presenceState = e.PresenceState.ToString();
                }

                // Active sessions are summed across every queue the expert belongs to, and the
                // total is compared against the single maxConcur limit. For example, 2 + 1 active
                // with maxConcur 3 gives false.
                foreach (var queue in details.belongsToQueues)
                {
                    activeSessionCount += ExpertData.Instance.ActiveSessionGuidsForExpertInQueue(expertId, queue.id).Count;

                    queue.enabled = QueueController.IsExpertDisabledInQueue(queue.id, expertId) ?
                        QueueExpertDisabledState.Disabled :
                        QueueExpertDisabledState.Enabled;
                }

                var expertName = string.Format("{0} {1}", details.fName, details.lName);

                return NancyUtils.JsonResponse(new
                {
                    firstName = details.fName,
                    lastName = details.lName,
                    expertName = expertName,
                    sip = sip.ToString(),
                    expertId = details.id,
                    availability = presenceState,
                    canSendAction = (activeSessionCount < user.maxConcur) && presenceState.Equals("Available", StringComparison.InvariantCultureIgnoreCase),
                    photoLocation = string.Format("//{0}/Chime/Utility/GetExpertPhoto/{1}", ChimeSettings.WebServer.GetFQDN(), details.id)
                });
            }
            catch (Exception ex)
            {
                // Every exception above, not only an unknown address, is reported as a missing
                // user.
                Log.Warn("No user found for " + sip, ex);
                return NancyUtils.JsonResponse(new { userExists = string.Format("No user found for {0}", sip) });
            }
        }

        private object GetAllSkillTags(object parameters)
        {
            try
            {
                return NancyUtils.JsonResponse(DataLayer.BestMatchData.Instance.GetAllSkills().Select(s => s.Text).ToList());
            }
            catch (Exception ex)
            {
                // An empty skill list is returned as an empty array. This message appears only
                // when an exception occurs.
                Log.Warn(string.Format("No skill tags found"), ex);
                return NancyUtils.JsonResponse(new { noSkillTags = string.Format("No skill tags found") });
            }
        }

        private object GetAgentSkillTags(object parameters)
        {
            try
            {
                var sip = ((dynamic)parameters).sip ?? "";
                var expertId = AdminData.Instance.GetExpertID(sip);
                var tags = BestMatchData.Instance.GetSkillTagsForUser(expertId);
                return NancyUtils.JsonResponse(tags);
            }
            catch (Exception ex)
            {
                Log.Warn(string.Format("No skill tags found"), ex);
                return NancyUtils.JsonResponse(new { noSkillTags = string.Format("No skill tags found") });
            }
        }

        private object GetQueueSkillTags(object parameters)
        {
            try
            {
                // Uses the DynamicDictionary overload, so the value comes from the route capture;
                // -1 if it is absent.
                var queueId = NancyUtils.GetQueryParam((DynamicDictionary)parameters, "QueueID", -1);
                return NancyUtils.JsonResponse(DataLayer.BestMatchData.Instance.GetQueueRoutingTags(queueId));
            }
            catch (Exception ex)
            {
                Log.Warn(string.Format("No skill tags found"), ex);
                return NancyUtils.JsonResponse(new { noSkillTags = string.Format("No skill tags found") });
            }
        }
    }
}
