/*
 * Serves the admin HTTP routes for virtual agents. It redirects to the page, reads the global
 * switch, the agent table and single agents, and changes per-agent status, timeouts, the global
 * switch and reloads. Every handler runs its work inside TryCatchJson2 and MinRoleJson with a
 * required role, and the handlers for status changes also bind a request model through BindModel.
 * Changes are written through VirtualAgentData or ChimeSettings and then pushed to the main
 * process through ExtensionManager and to queue processes through IpcPipes. The static
 * ReloadVirtualAgents helper is shared by the global-on path and the reload route.
 */
using System;
using System.Collections.Generic;
using ChimeSH.Model.Admin;
using Chime.Enums;
using Chime.IPC;
using Chime.Settings;
using DataLayer;
using DataLayer.DTOs;
using log4net;
using Nancy;
using Nancy.Security;
using QueueBot.VirtualAgents;

namespace ChimeSH.Modules.Admin
{
    /// <summary>
    /// Handles virtual agent calls from the browser
    /// </summary>
    public class VirtualAgentModule : NancyModule
    {
        /// <summary>
        /// One static logger for the class, named after the declaring type found by reflection.
        /// </summary>
        private static readonly ILog Log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Add paths that can be called from the browser
        /// </summary>
        public VirtualAgentModule()
        {
            // The ":int" constraints on the later routes mean a non-integer segment does not match
            // the route at all, so the handlers can cast those values to int.
            Get["/Admin/VirtualAgents"] = VirtualAgents;
            Get["/Admin/VAStatus"] = VASettings;
            Get["/Admin/GetVirtualAgents"] = VirtualAgentTable;
            Get["/Admin/GetVirtualAgentInfo/{vaid:int}"] = GetVirtualAgentInfo;
            Post["/Admin/SetVAStatus"] = SetVirtualAgentStatus;
            Post["/Admin/SetGlobalVAStatus"] = SetGlobalVirtualAgentStatus;
            Post["/Admin/ReloadVAs"] = ReloadVirtualAgents;
            Post["/Admin/VirtualAgents/SetTimeout/{id:int}/{timeout:int}"] = SetTimeout;
        }

        /// <summary>
        /// Set up the request for the virtual agent admin route
        /// </summary>
        /// <param name="parameters"></param>
        /// <returns>the virtual agent page of the admin website</returns>
        private dynamic VirtualAgents(dynamic parameters)
        {
            // Authentication is checked before the redirect, so the hash-bang client route is only
            // reached by an authenticated user.
            this.RequiresMSOwinAuthentication();
            return Response.AsRedirect("~/#!/admin/virtualagents");
        }

        /// <summary>
        /// set the timeout of a virtual agent in the database
        /// </summary>
        /// <param name="parameters"></param>
        /// <returns></returns>
        private dynamic SetTimeout(dynamic parameters)
        {
            // The parameters are cast to object because C# cannot dispatch an extension method
            // when an argument is dynamic; the cast keeps the call statically bound. The same
            // pattern is used in every handler.
            return this.TryCatchJson2((object) parameters, this.MinRoleJson(MaxRolePermissions.SuperAdmin, p =>
            {
                // The values are read from the captured route parameters rather than from p; both
                // come from the constrained "{id:int}/{timeout:int}" segments.
                var id = (int) parameters.id;
                var timeout = (int) parameters.timeout;
                // The id and timeout are passed on as given, with no range check in this method.
                VirtualAgentData.Instance.SetVATimeout(id, timeout);
                return this.SuccessResponse();
            }));
        }

        /// <summary>
        /// Get the status of all virtual agents
        /// </summary>
        /// <param name="parameters"></param>
        /// <returns></returns>
        private dynamic VASettings(dynamic parameters)
        {
            // Reading the global switch needs SuperAdmin, while the table and single-agent reads
            // below only need View.
            return this.TryCatchJson2((object) parameters, this.MinRoleJson(MaxRolePermissions.SuperAdmin, p =>
            {
                return NancyUtils.JsonResponse(new
                {
                    enableVirtualAgents = ChimeSettings.VirtualAgent.EnableVirtualAgents
                });
            }));
        }

        /// <summary>
        /// get the status of each virtual agent
        /// </summary>
        /// <param name="parameters"></param>
        /// <returns></returns>
        private dynamic VirtualAgentTable(dynamic parameters)
        {
            return this.TryCatchJson2((object) parameters, this.MinRoleJson(MaxRolePermissions.View, p =>
            {
                // When virtual agents are globally disabled, an empty list is returned and the
                // database is not queried.
                if (!ChimeSettings.VirtualAgent.EnableVirtualAgents)
                {
                    return new List<ChimeVirtualAgentTable>();
                }
                return NancyUtils.JsonResponse(VirtualAgentData.Instance.GetVirtualAgentTable());
            }));
        }

        /// <summary>
        /// get the stats of an individuaL virtual agent
        /// </summary>
        /// <param name="parameters"></param>
        /// <returns></returns>
        private dynamic GetVirtualAgentInfo(dynamic parameters)
        {
            return this.TryCatchJson2((object) parameters, this.MinRoleJson(MaxRolePermissions.View, p =>
            {
                // This is an implicit conversion from the dynamic route value, which the
                // "{vaid:int}" constraint guarantees is an integer.
                int vaid = parameters.vaid;
                var va = VirtualAgentData.Instance.GetVirtualAgent(vaid);
                return NancyUtils.JsonResponse(va);
            }));
        }

        /// <summary>
        /// Set an individual virtual agent status
        /// </summary>
        /// <param name="parameters"></param>
        /// <returns></returns>
        private dynamic SetVirtualAgentStatus(dynamic parameters)
        {
            return this.TryCatchJson2((object) parameters, this.MinRoleJson(MaxRolePermissions.SuperAdmin, this.BindModel<VirtualAgentStatusModel>((model, o) =>
            {
                VirtualAgentProps virtualAgent = VirtualAgentData.Instance.GetVirtualAgent(model.vaid);
                // An agent whose FileName is empty is refused before any load check, and the
                // status is left unchanged.
                if (virtualAgent.FileName.Equals(""))
                {
                    return NancyUtils.JsonResponse(new { success = false, reason = $"Virtual agent file {virtualAgent.FileName} not found" });
                }
                // Agents that ExtensionManager did not load cannot be toggled. The user is told to
                // reload first.
                if (!ExtensionManager.Instance.DidVaLoadSuccessfully(model.vaid))
                {
                    return NancyUtils.JsonResponse(new { success = false, reason = $"Virtual agent {virtualAgent.Name} did not load successfully.  Please try to reload virtual agents and check the logs for any errors" });
                }
                // The status is stored before the queues are notified, so each queue that is told
                // to update will read the new value.
                VirtualAgentData.Instance.SetVirtualAgentStatus(model.vaid, model.setStatus);
                // Only queues that use this agent receive an IPC update; for example, if the agent
                // is attached to queues 3 and 7, exactly two UpdateVirtualAgents calls are sent.
                foreach (int queueId in QueueData.Instance.GetQueuesWithVirtualAgent(model.vaid))
                {
                    IpcPipes.Instance.UpdateVirtualAgents(queueId);
                }

                return this.SuccessResponse();
            })));
        }

        /// <summary>
        /// Set the virtual agent status globally.  Off means that virtual agents can't run in any queue.  On
        /// means that each individual virtual agent can be turned on or off
        /// </summary>
        /// <param name="parameters"></param>
        /// <returns></returns>
        private dynamic SetGlobalVirtualAgentStatus(dynamic parameters)
        {
            return this.TryCatchJson2((object) parameters, this.MinRoleJson(MaxRolePermissions.SuperAdmin,
                this.BindModel<VirtualAgentGlobalModel>((model, o) =>
                {
                    var enableVirtualAgents = model.setStatus;
                    Log.Debug($"Setting global virtual agent status to {enableVirtualAgents}");
                    // The setting is saved before it is acted on and is not reverted if the reload
                    // fails, so the switch stays on after a failure response.
                    ChimeSettings.VirtualAgent.EnableVirtualAgents = enableVirtualAgents;
                    ChimeSettings.Save();
                    bool success;
                    if (enableVirtualAgents)
                    {
                        // Turning the switch on uses the same reload path as the ReloadVAs route.
                        success = ReloadVirtualAgents();
                    }
                    else
                    {
                        Log.Debug("Going to turn off virtual agents in queues");
                        // Queue processes are turned off first and then the main process. Wait
                        // blocks the request thread until the main-process shutdown task
                        // completes.
                        IpcPipes.Instance.TurnOffVirtualAgentsForQueue();
                        Log.Debug("Going to turn off virtual agents in main process");
                        ExtensionManager.Instance.TurnOffVirtualAgents().Wait();
                        Log.Debug("Done turning off virtual agents globally");
                        success = true;
                    }

                    // The success body reports the stored setting read back from ChimeSettings,
                    // not the posted value.
                    return success
                        ? NancyUtils.JsonResponse(new
                        {
                            success = true,
                            enableVirtualAgents = ChimeSettings.VirtualAgent.EnableVirtualAgents
                        })
                        : this.FailureResponse("A virtual agent exceeded it's timeout limit when loading. Check the logs to see which one. All virtual agents have been unloaded. Please remove this virtual agent from the Plugins folder and try again.");
                })));
        }

        /// <summary>
        /// helper function to reload virtual agents
        /// </summary>
        /// <returns></returns>
        private static bool ReloadVirtualAgents()
        {
            Log.Debug("Loading virtual agents and update database from main process.");
            // The result reflects only the main-process load; a false result is what the callers
            // report as a timeout while loading.
            var success = ExtensionManager.Instance.LoadVirtualAgentsAndUpdateDb();
            Log.Debug("Loading virtual agents in signal R queues.");
            // Queues are told to turn agents on whether or not the main-process load succeeded.
            IpcPipes.Instance.TurnOnVirtualAgentsForQueue();
            return success;
        }

        /// <summary>
        /// re-install the virtual agents
        /// </summary>
        /// <param name="parameters"></param>
        /// <returns></returns>
        private dynamic ReloadVirtualAgents(dynamic parameters)
        {
            return this.TryCatchJson2((object) parameters, this.MinRoleJson(MaxRolePermissions.SuperAdmin, p =>
            {
                // On failure, this route returns a JSON body with success false and a reason,
                // instead of using FailureResponse as the global route does.
                var success = ReloadVirtualAgents();
                if (!success)
                {
                    return NancyUtils.JsonResponse(new { success = false, reason = "A virtual agent exceeded it's timeout limit when loading. All virtual agents have been unloaded. Please remove this virtual agent from the Plugins folder and try again." });
                }

                return this.SuccessResponse();
            }));
        }
    }
}
