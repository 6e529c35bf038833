/*
 * Exposes HTTP endpoints for reading and changing one queue's settings: basic details, routing,
 * schedule, advanced and SMTP options, and text analytics. Each handler runs inside TryCatchJson2,
 * and most also pass a queue id and a MaxRolePermissions level to MinRoleInQueueJson. Write
 * handlers follow the same order: bind the request body, check it, persist it through the
 * data-layer singletons, then tell running components. They do this either by posting a
 * QueueSettingsChanged event and sending an IpcPipes update, or by bouncing the queue. Routing
 * writes also sync the queue's tag rows and rebuild a sort-order-to-text map for the routing
 * engine.
 */
using Chime.DirectoryServices;
using Chime.Enums;
using Chime.IPC;
using Chime.Settings;
using Chime.Utils;
using ChimeSH.Model.Queues;
using DataLayer;
using DataLayer.DTOs;
using DataLayer.DTOs.Queue;
using DataLayer.Eventing;
using log4net;
using Nancy;
using Nancy.ModelBinding;
using Nancy.Security;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;
using System.Reflection;

namespace ChimeSH.Modules.Queues
{
    /// <summary>
    /// Nancy module whose constructor maps each route to a private handler; handlers keep no state
    /// between requests apart from the shared static logger.
    /// </summary>
    public class QueueSettingsModule : NancyModule
    {
        /// <summary>
        /// One logger for the class, named after the declaring type.
        /// </summary>
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public QueueSettingsModule()
        {
            // Called before any route is registered, so it is a module-wide requirement that
            // covers every handler below.
            this.RequiresMSOwinAuthentication();

            // Settings
            Get["/Queue/{id}/details"] = GetBasicSettings;
            // The same path is registered for GET and POST; Nancy tells them apart by verb.
            Post["/Queue/{id}/details"] = SetSettingsBasic;
            Get["/Queue/{id}/dispatcher/{dispatcherID}"] = GetDispatcherInfo;
            Get["/Queues/Dispatchers"] = GetDispatchers;
            Get["/Queue/{id}/routing"] = GetQueueRouting;
            Post["/Queue/{id}/routing"] = SetQueueRouting;
            Get["/Queue/{id}/schedule"] = GetQueueSchedule;
            Post["/Queue/{id}/schedule"] = SetQueueSchedule;
            Get["/Queue/{id}/advanced"] = GetAdvancedSettings;
            Post["/Queue/{id}/advanced"] = SetAdvancedSettings;
            Post["/Queue/{id}/advanced/testrecipients"] = TestRecipients;

            // Textanalytics
            Get["/Queue/{id}/TextAnalytics"] = GetTextAnalyticsForQueue;
            Post["/Queue/{id}/TextAnalytics"] = SetTextAnalyticsForQueue;
        }

        // returns JSON content if successful, false status code for all exceptions, validation errors, etc.
        private dynamic GetBasicSettings(dynamic parameters)
        {
            // The queue id is cast to int for the role check, while the data calls below receive
            // the dynamic parameters.id directly.
            return this.TryCatchJson2((object)parameters, this
                .MinRoleInQueueJson((int)parameters.id, MaxRolePermissions.SystemAdmin, (p) =>
                {
                    var basicSettings = QueueData.Instance.GetBasicQueueSettings(parameters.id);
                    // The dispatcher is looked up from the id stored in the basic settings, so
                    // these two reads must stay in this order.
                    var dispatcher = AdminData.Instance.GetDispatcher(basicSettings.dispatcherID);
                    var license = QueueData.Instance.GetQueueLicense(parameters.id);
                    var aliases = AdminData.Instance.GetAliases(parameters.id);
                    return NancyUtils.JsonResponse(new
                    {
                        basicQueueSettings = basicSettings,
                        license = license,
                        dispatcher = dispatcher,
                        availableAliases = aliases
                    });
                }));
        }

        // returns JSON content if successful, false status code for all exceptions, validation errors, etc.
        private dynamic SetSettingsBasic(dynamic parameters)
        {
            return this.TryCatchJson2((object)parameters, this
                .MinRoleInQueueJson((int)parameters.id, MaxRolePermissions.QueueAdmin, (p) =>
                {
                    // The body carries its own queue id, which must match the route id, so a
                    // request cannot write to one queue while authorised against another.
                    var settings = this.Bind<QueueBasicSettings>();
                    if (settings.id != (int)parameters.id)
                    {
                        Log.Error($"Incorrect QueueID - mismatch between route and post body: {parameters.id} != {settings.id}");
                        throw new InvalidOperationException("Incorrect QueueID");
                    }
                    // Non-admins cannot change dispatcherID, which is always -1 for non-admins.
                    if (!ChimeRoleProvider.IsUserAdmin(NancyUtils.GetUsername(Context)))
                        settings.dispatcherID = -1;

                    // Validation runs after the dispatcherID override, so the forced -1 is what
                    // gets validated and saved.
                    settings.Validate();
                    var model = new SetBasicQueueSettingsModel(settings);

                    Log.Info($"Setting settings for queue {model.qName}({model.qID}):\r\n{model}");
                    // The returned flags say which running components must pick up the change; the
                    // branches below check Queue first, so a bounce wins over any lighter update.
                    var changes = QueueData.Instance.SetBasicSettingsForQueue(model.qID, settings);
                    if (changes.HasFlag(ComponentRequiresRestart.Queue))
                    {
                        Log.Info($"Settings update requires bouncing queue {model.qName} ({model.qID})");
                        // queue needs to be bounced, RestartAlertManager gets set as a side effect...
                        QueueController.BounceQueue(model.qID);
                        Log.Info($"Returned from bouncing queue");
                    }
                    else
                    {
                        if (changes.HasFlag(ComponentRequiresRestart.AlertManager))
                        {
                            // The flag travels inside the model sent over IPC below, telling the
                            // receiver to restart its alert manager.
                            model.RestartAlertManager = true;
                        }
                        Log.Info($"Settings update does not require bouncing queue {model.qName} ({model.qID})");

                        // queue and alert manager will detect updated settings and adjust on-the-fly
                        EventQueue.Instance.PostEvent(new QueueSettingsChanged(model.qID));
                        // The event and the IPC update are sent only in this branch; the bounce
                        // branch relies on the restart instead.
                        IpcPipes.Instance.UpdateBasicSettings(model);
                    }
                    return this.SuccessResponse();
                }));
        }

        // returns JSON content if successful, false status code for all exceptions, validation errors, etc.
        private dynamic GetDispatcherInfo(dynamic parameters)
        {
            // Only the queue id is used for the role check; the dispatcher id from the route is
            // passed to GetDispatcher unchecked against the queue.
            return this.TryCatchJson2((object)parameters, this.MinRoleInQueueJson((int)parameters.id, MaxRolePermissions.SystemAdmin, (o) =>
                NancyUtils.JsonResponse(AdminData.Instance.GetDispatcher(parameters.dispatcherID))
            ));
        }

        // returns JSON response if successful, error response if not
        private dynamic GetQueueRouting(dynamic parameters)
        {
            var queueId = (int)parameters.id;
            return this.TryCatchJson2((object)parameters, this.MinRoleInQueueJson(queueId, MaxRolePermissions.QueueAdmin, (p) =>
            {
                // The routing settings read does not include tags, so both tag lists are filled in
                // before the object is serialised.
                RoutingSettings routingSettings = QueueData.Instance.GetRoutingSettingsForQueue(parameters.id);
                routingSettings.QueueRoutingTags = BestMatchData.Instance.GetQueueRoutingTags(parameters.id);
                routingSettings.AllRoutingTags = BestMatchData.Instance.GetAllSkills();
                return NancyUtils.JsonResponse(routingSettings);
            }));
        }

        // returns JSON response if successful, error response if not
        private dynamic SetQueueRouting(dynamic parameters)
        {
            return this.TryCatchJson2((object)parameters, this.MinRoleInQueueJson((int)parameters.id, MaxRolePermissions.QueueAdmin, (p) =>
            {
                var newSettings = this.Bind<RoutingSettings>();

                // Rejects a body whose rollover target is this same queue before anything is
                // validated or saved.
                if (parameters.id == newSettings.RolloverQueueId) {
                    throw new InvalidOperationException("Queue cannot rollover to itself.");
                }

                newSettings.Validate();
                QueueData.Instance.UpdateRoutingSettingsForQueue(parameters.id, newSettings);
                // Tag rows are synced after the settings row is written; any failure in either
                // call escapes to TryCatchJson2 before the engine is notified.
                UpdateDBQueueRoutingTags(parameters.id, newSettings.QueueRoutingTags);
                Log.Info($"Updated routing settings for queue {parameters.id}:\r\n{newSettings}");

                // Convert the routing tags into a Dictionary
                Dictionary<int, string> shorterFormTags;
                // Sort orders are used as keys, so two tags sharing an order make ToDictionary
                // throw ArgumentException; the catch then builds the map with FixupRoutingTags
                // instead of failing the request.
                try { shorterFormTags = newSettings.QueueRoutingTags.ToDictionary(st => st.QueueSortingOrder, st => st.Text); }
                catch (ArgumentException)
                {
                    shorterFormTags = FixupRoutingTags(newSettings.QueueRoutingTags);
                }

                // Bundles the fields the routing engine needs, with the tag map in place of the
                // full tag list.
                QueueRoutingArgs routingArgs = new QueueRoutingArgs(
                    newSettings.ExpertAcceptTimeoutSeconds,
                    newSettings.SeekerTimeoutSeconds,
                    newSettings.RolloverQueueId,
                    newSettings.RoutingMethod,
                    newSettings.RouteByPriority,
                    newSettings.SeekerNotificationInterval,
                    shorterFormTags,
                    newSettings.FifoRouting,
                    newSettings.RoutingOptions
                );
                var queueId = (int)parameters.id;
                // Settings are already saved here, so a failure while notifying is only logged and
                // the caller still gets a success response.
                try
                {
                    Log.Debug($"\nUpdateQueueRouting params\n" +
                        $"\tqueueId = {queueId}\n" +
                        $"\texpertAcceptSeconds = {routingArgs.ExpertAcceptSeconds}\n" +
                        $"\tseekerTimeoutSeconds = {routingArgs.SeekerTimeoutSeconds}\n" +
                        $"\trolloverQueueId = {routingArgs.RolloverQueueId}\n" +
                        $"\trouteMethod = {routingArgs.RouteMethod}\n" +
                        $"\trouteByPriority = {routingArgs.RouteByPriority}\n" +
                        $"\twaitMessageInterval = {routingArgs.WaitMessageInterval}\n" +
                        $"\tshowRoutingMenuLyncClient = {newSettings.RenderRoutingMenuLyncClient}\n" +
                        $"\tshowRoutingMenuWebClient = {newSettings.RenderRoutingMenuWebClient}\n" +
                        $"\tshowRoutingMenuWebClient = {routingArgs.RoutingTags.Values.ToList().Stringify()}\n" +
                        $"\tFifoRouting = {routingArgs.FifoRouting}\n" +
                        $"\tRoutingTagMenuTimeout = {newSettings.RoutingTagMenuTimeout}\n" +
                        $"\tRoutingOptions = {routingArgs.RoutingOptions.PrettyPrint()}\n");

                    // The event is posted before the two IPC calls; if the event or the first IPC
                    // call throws, the later calls are skipped.
                    EventQueue.Instance.PostEvent(new QueueSettingsChanged(queueId));
                    IpcPipes.Instance.UpdateQueueRouting(queueId, routingArgs);
                    IpcPipes.Instance.UpdateQueueRoutingMenu(queueId, newSettings.RenderRoutingMenuLyncClient, newSettings.RenderRoutingMenuWebClient, newSettings.RoutingTagMenuTimeout);
                }
                catch (Exception ex)
                {
                    // TargetSite names the method where the exception was thrown, not this
                    // handler.
                    Log.Error($"Exception in {ex.TargetSite.Name}", ex);
                }

                return this.SuccessResponse();
            }));
        }

        /// <summary>
        /// A routine to fixup duplicate routing tags before passing it to the engine.
        ///
        /// NOTE: If you change this method you'll likely need to update a similarly named method
        /// in the 'Full' Admin Client.
        /// </summary>
        private static Dictionary<int, string> FixupRoutingTags(List<SkillTag> tags)
        {
            // Resolves sort-order clashes in list order: the first tag keeps its order, and each
            // later clash moves to the next free integer above it. Example: tags A, B and C with
            // orders 1, 1 and 2 become 1→A, then B probes 2 and takes it, then C finds 2 taken and
            // takes 3, giving {1:A, 2:B, 3:C}.
            Dictionary<int, string> dict = new Dictionary<int, string>();

            foreach (SkillTag tag in tags)
            {
                // If we don't already have the sorting order key, then add it to the dict.
                if (!dict.ContainsKey(tag.QueueSortingOrder))
                {
                    dict.Add(tag.QueueSortingOrder, tag.Text);
                }
                else
                {
                    // The sorting key already exists, which means we have a duplicate sorting order already in the dict.
                    // We need to keep incrementing the sorting order by one until we find a sorting order that's not in the dict.
                    int nextSortingOrder = tag.QueueSortingOrder + 1;

                    // Probing is linear, and a moved tag can occupy a later tag's own order, which
                    // pushes that later tag up as well.
                    while (dict.ContainsKey(nextSortingOrder))
                    {
                        nextSortingOrder++;
                    }

                    dict.Add(nextSortingOrder, tag.Text);
                }
            }

            return dict;
        }

        /// <summary>
        /// Brings the queue's stored tags in line with the submitted list, matching on BestMatchID
        /// only; text and order do not affect whether a tag is kept. Example: stored {1, 2} and
        /// submitted {2, 3} removes 1, adds 3, and keeps 2.
        /// </summary>
        internal void UpdateDBQueueRoutingTags(int queueId, List<SkillTag> routingTags)
        {
            // Read once before any change, so both passes below compare against the state as it
            // was before this call.
            var existingTags = BestMatchData.Instance.GetQueueRoutingTags(queueId);
            // Cleanup removed Tags
            foreach (var existingTag in existingTags.Where(x => routingTags.All(y => y.BestMatchID != x.BestMatchID)).ToList())
            {
                // ToList on the filter above takes a snapshot first, so removals do not alter the
                // sequence being enumerated.
                BestMatchData.Instance.RemoveTagFromQueue(queueId, existingTag.BestMatchID);
            }

            // Anything left to add
            foreach (var routingTag in routingTags.Where(x => existingTags.All(y => y.BestMatchID != x.BestMatchID)).ToList())
            {
                try
                {
                    // A false result or an exception is only logged, so one bad tag does not stop
                    // the remaining adds or the sort-order update.
                    if (!BestMatchData.Instance.TryAddTagToQueue(queueId, routingTag.BestMatchID))
                    {
                        Log.Error($"Something went wrong! Unable to add the Best Match tag '{routingTag.Text}' to the queue.");
                    }
                }
                catch (Exception ex)
                {
                    Log.Error($"Exception adding Best Match Tag ID = {routingTag.BestMatchID}, Text = {routingTag.Text}, to Queue ID = {queueId}. ", ex);
                }
            }
            // Runs with the full submitted list, including tags that failed to be added above.
            BestMatchData.Instance.UpdateQueueRoutingTagsSortingOrder(queueId, routingTags);
        }

        // returns JSON response if successful, error response if not
        private dynamic GetQueueSchedule(dynamic parameters)
        {
            // Unlike the other queue handlers, this one is not wrapped in MinRoleInQueueJson.
            return this.TryCatchJson2((object)parameters,
                (p) =>
                {
                    var result = QueueData.Instance.GetQueueSchedule(parameters.id);
                    return NancyUtils.JsonResponse(result);
                });
        }

        // returns JSON content if successful, false status code for all exceptions, validation errors, etc.
        private dynamic SetQueueSchedule(dynamic parameters)
        {
            return this.TryCatchJson2((object)parameters, this.MinRoleInQueueJson((int)parameters.id, MaxRolePermissions.QueueAdmin, (o) =>
            {
                var model = this.Bind<SetQueueScheduleModel>();
                // Same route-versus-body queue id check as the basic settings handler.
                if (model.queueId != (int)parameters.id)
                {
                    Log.Error($"Incorrect QueueID - mismatch between route and post body: {parameters.id} != {model.queueId}");
                    throw new InvalidOperationException("Incorrect QueueID");
                }
                // schedule object can be null if 'alwaysOn' is specified

                if (model.isScheduled && !model.schedule.IsValid)
                {
                    // The schedule is checked only when isScheduled is true, so an unscheduled or
                    // alwaysOn body may carry a null schedule.
                    Log.Warn($"Invalid schedule data: {model.schedule}");
                    throw new InvalidOperationException("Invalid queue schedule");
                }

                // Saves all three flags together; the schedule reload is then pushed to running
                // components by both the event and ReloadSchedule.
                QueueData.Instance.SetScheduleForQueue(model.queueId, model.isScheduled, model.schedule, model.alwaysOn);
                EventQueue.Instance.PostEvent(new QueueSettingsChanged(model.queueId));
                IpcPipes.Instance.ReloadSchedule(model.queueId);
                return this.SuccessResponse();
            }));
        }

        // returns JSON content if successful, false status code for all exceptions, validation errors, etc.
        private dynamic GetAdvancedSettings(dynamic parameters)
        {
            // Reading advanced settings requires SystemAdmin, while writing them below requires
            // QueueAdmin.
            return this.TryCatchJson2((object)parameters, this.MinRoleInQueueJson((int)parameters.id, MaxRolePermissions.SystemAdmin, (o) =>
            {
                var settings = QueueData.Instance.GetAdvancedQueueSettings(parameters.id);
                return NancyUtils.JsonResponse(settings);
            }));
        }

        // returns JSON content if successful, false status code for all exceptions, validation errors, etc.
        private dynamic SetAdvancedSettings(dynamic parameters)
        {
            return this.TryCatchJson2((object)parameters, this.MinRoleInQueueJson((int)parameters.id, MaxRolePermissions.QueueAdmin, (o) =>
            {
                var advancedQueueSettings = this.Bind<AdvancedQueueSettings>();
                // The bound body's own fields are not compared with the route id; the route id
                // alone selects the queue.
                QueueData.Instance.SetAdvancedQueueSettings(parameters.id, advancedQueueSettings);
                Log.Info($"Updated advanced queue setting for queue {parameters.id}:\r\n{advancedQueueSettings}");
                var queueId = (int)parameters.id;
                EventQueue.Instance.PostEvent(new QueueSettingsChanged(queueId));
                // This IPC call carries only the queue id, so the receiver has to reread the saved
                // SMTP settings itself.
                IpcPipes.Instance.UpdateSmtpSettings(queueId);
                return this.SuccessResponse();
            }));
        }

        // returns JSON content if successful, false status code for all exceptions, validation errors, etc.
        private dynamic TestRecipients(dynamic parameters)
        {
            return this.TryCatchJson2((object)parameters, this.MinRoleInQueueJson((int)parameters.id, MaxRolePermissions.QueueAdmin, (o) =>
            {
                // Only the recipients string is used; it is passed to the mail helper as given,
                // without being split or parsed here.
                var recipients = this.Bind<TimedOutEmailRecipients>().recipients;
                if (string.IsNullOrEmpty(recipients))
                {
                    Log.Error("Invalid recipient email list");
                    // An empty list returns a failure response rather than throwing, with status
                    // 500 instead of a client error code.
                    return this.FailureResponse("Invalid recipient email list").WithStatusCode(HttpStatusCode.InternalServerError);
                }
            
                var smtpServer = ChimeSettings.Smtp.SmtpServer;
                var smtpPort = ChimeSettings.Smtp.SmtpPort;
                var smtpSSL = ChimeSettings.Smtp.SmtpUseSSL;
                var smtpSender = ChimeSettings.Smtp.SmtpUsername;
                var smtpEmail   = ChimeSettings.Smtp.SmtpSenderAddress;
                var smtpPassword = ChimeSettings.Smtp.SmtpPasswordClear;
                // The queue definition can replace the global SMTP account with its own dispatcher
                // account for both sender and address.
                var engine = EngineData.Instance.GetQueueDefinition(parameters.id);

                // Server, port and SSL always come from global settings; only sender, address and
                // password are overridden.
                if (engine.UseDispatcherEmail)
                {
                    smtpSender = engine.DispatcherEmail;
                    smtpEmail = engine.DispatcherEmail;
                    smtpPassword = engine.Password;
                }

                // When any required value is missing, no mail is sent and the handler still
                // reports success after logging a warning.
                if (!string.IsNullOrEmpty(smtpServer) && !string.IsNullOrEmpty(smtpSender) && !string.IsNullOrEmpty(smtpPassword))
                {
                    try
                    {
                        using (var smtpHelper = new SmtpHelper(smtpServer, smtpPort, smtpSender, smtpEmail, smtpPassword, smtpSSL))
                        {
                            Log.Debug("Sending test email");
                            smtpHelper.SendEmailAndThrowErrors(recipients, $"Chime Test Email - {ChimeSettings.WebServer.GetFQDN()}", "Chime Test Email");
                        }
                    }
                    catch (SmtpException se)
                    {
                        // The SMTP error text is matched on this substring and turned into a
                        // credentials message for the client; any other SmtpException is rethrown
                        // unchanged.
                        if (se.Message.Contains("5.7.57 SMTP"))
                        {
                            throw new InvalidOperationException("Invalid username/password for SMTP account", se);
                        }
                        throw;
                    }

                    Log.Debug("Sent test email to: " + recipients);
                }
                else
                {
                    Log.Warn("SMTP settings not configured, cannot send test email");
                }

                return this.SuccessResponse();
            }));
        }
        #region TextAnalytics
        /// <summary>
        /// Reads the queue's text analytics through a static data-layer call instead of the
        /// QueueData singleton used above.
        /// </summary>
        private dynamic GetTextAnalyticsForQueue(dynamic parameters)
        {
            var queueId = (int)parameters.id;
            return this.TryCatchJson2((object)parameters, this.MinRoleInQueueJson(queueId, MaxRolePermissions.QueueAdmin, (o) =>
            {
                return NancyUtils.JsonResponse(DataLayer.Data.QueueTextAnalytics.GetTextAnalyticsForQueue(queueId));
            }));

        }
        /// <summary>
        /// BindModel binds the body into the analytics object before the lambda runs; the role
        /// check wraps the bound handler.
        /// </summary>
        private dynamic SetTextAnalyticsForQueue(dynamic parameters)
        {
            var queueId = (int)parameters.id;
            return this.TryCatchJson2((object)parameters, this.MinRoleInQueueJson(queueId, MaxRolePermissions.QueueAdmin,
                this.BindModel<DataLayer.Data.QueueTextAnalytics>((analytics, o) =>
                {
                    // A mismatch returns a 400 failure response instead of throwing, so
                    // TryCatchJson2 does not see an exception here.
                    if (queueId != analytics.QueueId)
                    {
                        Log.Error($"Incorrect QueueID - mismatch between route and post body: {queueId} != {analytics.QueueId}");
                        return this.FailureResponse("Incorrect QueueID", $"mismatch between route and post body: {queueId} != {analytics.QueueId}").WithStatusCode(HttpStatusCode.BadRequest);
                    }
                    // The object saves itself, and no settings event or IPC update is sent after
                    // this write.
                    analytics.SaveSettings();
                    return this.SuccessResponse();
                })));
        }
        #endregion
        /// <summary>
        /// Returns the dispatchers not yet assigned to a queue; no queue id is involved, so there
        /// is no queue role check.
        /// </summary>
        private dynamic GetDispatchers(dynamic parameters)
        {
            return this.TryCatchJson2((object)parameters, (o) =>
                NancyUtils.JsonResponse(QueueData.Instance.GetUnassignedDispatchers())
            );
        }
    }
}
