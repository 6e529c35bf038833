/*
 * Exposes the administration endpoints through Nancy: the constructor maps each GET or POST path
 * to a private handler. Most handlers read or change fields of the static ChimeSettings object,
 * and the setters then call ChimeSettings.Save(). Each handler's work is a lambda handed to
 * MinRoleJson with the Administrator level, sometimes first through BindModel so the request body
 * arrives as a typed model. The result is passed, with the route parameters, to TryCatchJson or
 * TryCatchJson2. Other handlers forward to AdminData, ADHelper, PresencePoller or ReportModule,
 * and two only redirect the browser to client-side pages.
 */
using System.Web;
using System.Runtime.CompilerServices;
using Chime.Settings;
using Chime.DirectoryServices;
using Chime.DirectoryServices.GraphApi;
using ChimeSH.Model.Admin;
using ChimeSH.PresencePolling;
using DataLayer;
using log4net;
using Nancy;
using Nancy.ModelBinding;
using Nancy.Security;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Nancy.Responses;
using Chime.Enums;

namespace ChimeSH.Modules.Admin
{
    public class AdminModule : NancyModule
    {
        /// <summary>
        /// Logger named after the declaring type, which is found by reflection when the type is
        /// initialised, so the name follows the class without a hard-coded string.
        /// </summary>
        private static readonly ILog Log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Sets authentication for the whole module, then builds the route table. Paths containing
        /// {flag} capture that segment into the dynamic parameters object that the matching Set
        /// handlers read.
        /// </summary>
        public AdminModule()
        {
            // Applied at module level, so the OWIN authentication covers every route registered
            // below, including handlers that don't repeat the call themselves.
            this.RequiresMSOwinAuthentication();

            Get["/Admin/AdminStatus"] = AdminStatus;
            Get["/Admin/Health"] = HealthCheck;

            Get["/Admin/Settings"] = GetChimeSettings;
            Get["/Admin/AdminSet"] = AdminSet;
            Get["/Admin/GetSettingsServer"] = GetSettingsServer;
            Post["/Admin/ClearDSCache"] = ClearDirectoryCache;

            Get["/Admin/GetLanguages"] = GetLanguages;
            Get["/Admin/Languages"] = GetChimeLanguages;
            Post["/Admin/CreateLanguage"] = CreateLanguage;

            Get["/Admin/GetChimeHubSettings"] = GetChimeHubSettings;
            Post["/Admin/SaveChimeHubSettings"] = SaveChimeHubSettings;
            Post["/Admin/RestartWebClient"] = RestartWebClient;
            Get["/Admin/GetNotifications"] = GetNotifications;

            Post["/Admin/SaveLogging"] = SaveLogging;
            Post["/Admin/SaveDatabase"] = SaveDBSettings;
            Get["/Admin/Settings/HTTP"] = GetHTTPSettings;
            // The {flag} segment is read back through dynamic in SetHTTPS. The LogMessages,
            // ClearQuestion and AgentPickChatAllowed POST routes capture their flag the same way.
            Post["/Admin/Settings/HTTP/ForceSSL/{flag}"] = SetHTTPS;

            Get["/Admin/Settings/AlertSettings"] = GetAlertSettings;
            Post["/Admin/Settings/AlertSettings"] = SaveAlertSettings;

            Get["/Admin/Settings/RefreshInterval"] = GetRefreshInterval;
            Post["/Admin/Settings/RefreshInterval"] = SetRefreshInterval;

            Get["/Admin/Settings/PresencePolling"] = GetPresencePolling;
            Post["/Admin/Settings/PresencePolling"] = SetPresencePolling;

            Get["/Admin/Settings/LogMessages"] = GetMessageLoggingSetting;
            Post["/Admin/Settings/LogMessages/{flag}"] = SetMessageLoggingSetting;

            Get["/Admin/Settings/ClearQuestion"] = GetClearQuestionSetting;
            Post["/Admin/Settings/ClearQuestion/{flag}"] = SetClearQuestionSetting;

            Get["/Admin/Settings/AgentPickChatAllowed"] = GetAgentPickChatAllowed;
            Post["/Admin/Settings/AgentPickChatAllowed/{flag}"] = SetAgentPickChatAllowed;

            Post["/Admin/RestartChimeHubConnection"] = RestartChimeHubConnection;
            Post["/Admin/Settings/ReloadReports"] = ReloadReports;

            Post["/Admin/Settings/OnlineMeetings"] = SaveOnlineMeetingCreator;
            Post["/Admin/Settings/OnlineMeetings/Test"] = TestOnlineMeetingCreator;

            Post["/Admin/Health/RestartPresence"] = RestartPresence;
        }

        #region Settings

        private object AdminSet(object parameters)
        {
            this.RequiresMSOwinAuthentication();
            // A 303 See Other makes the browser follow up with a GET to the hash-bang route, so
            // the client-side app opens its settings view instead of receiving data.
            return Response.AsRedirect("~/#!/admin/settings", RedirectResponse.RedirectType.SeeOther);
        }
        private object AdminStatus(object parameters)
        {
            this.RequiresMSOwinAuthentication();
            return Response.AsRedirect("~/#!/admin/health", RedirectResponse.RedirectType.SeeOther);
        }

        private object HealthCheck(object parameters)
        {
            this.RequiresMSOwinAuthentication();
            // Serialises a StatusPageModel built from the current request context; the fields of
            // the health page come entirely from that model.
            return this.TryCatchJson2(parameters, this.MinRoleJson( MaxRolePermissions.Administrator, p => NancyUtils.JsonResponse(new StatusPageModel(Context))));
        }

        private object GetChimeSettings(object parameters)
        {
            this.RequiresMSOwinAuthentication();
            // The anonymous object's property names become the JSON keys the admin page reads, so
            // renaming one changes the wire format. userAdHelperLegacy is fixed at false, and
            // userAdHelperGraph is true only when the directory authentication type is Graph.
            return this.TryCatchJson2(parameters, this.MinRoleJson( MaxRolePermissions.Administrator, p => NancyUtils.JsonResponse(new
            {
                userAdHelperLegacy = false,
                userAdHelperGraph = ChimeSettings.Directory.AuthenticationType == DirectoryServiceKind.Graph,

                azureAD = new
                {
                    azureADTenantName = ChimeSettings.Directory.AzureAD.AzureADTenantName,
                    azureADTenantID = ChimeSettings.Directory.AzureAD.AzureADTenantID,
                    azureADClientID = ChimeSettings.Directory.AzureAD.AzureADClientID
                },

                authenticationType = ChimeSettings.Directory.AuthenticationType.Pretty(),

                chimeHub = new
                {
                    chimeHubAddress = ChimeSettings.ChimeHub.ChimeHubProxyAddress,
                    chimeHubUsername = ChimeSettings.ChimeHub.ChimeHubProxyUsername
                },

                smtp = new
                {
                    smtpServer = ChimeSettings.Smtp.SmtpServer,
                    smtpPort = ChimeSettings.Smtp.SmtpPort,
                    smtpUseSSL = ChimeSettings.Smtp.SmtpUseSSL,
                    smtpUsername = ChimeSettings.Smtp.SmtpUsername,
                    smtpSenderAddress = ChimeSettings.Smtp.SmtpSenderAddress
                }
            })));
        }

        private object ClearDirectoryCache(object parameters)
        {
            return this.TryCatchJson2(parameters, this.MinRoleJson( MaxRolePermissions.Administrator, p =>
            {
                // ADHelper.Get() returns the directory helper currently in use, and the cache is
                // cleared on that instance.
                ADHelper.Get().ClearCache();
                return this.SuccessResponse();
            }));
        }

        private object RestartPresence(object parameters)
        {
            return this.TryCatchJson2(parameters, this.MinRoleJson( MaxRolePermissions.Administrator, p =>
            {
                // Restarts polling with the current request context, the same call
                // SetPresencePolling makes when the polling mode changes.
                PresencePoller.RestartPresencePolling(Context);
                return this.SuccessResponse();
            }));
        }

        private object GetSettingsServer(object parameters)
        {
            // Serialises a fresh ServerSettings. SaveLogging and SaveDBSettings bind the same type
            // from the request body, so this shape is also the shape they accept.
            return this.TryCatchJson2(parameters, this.MinRoleJson( MaxRolePermissions.Administrator, p => NancyUtils.JsonResponse(new ServerSettings())));
        }

        private object SaveLogging(object parameters)
        {
            // BindModel fills a ServerSettings from the request before the lambda runs. Only the
            // logging fields are copied, and any other field in the body is ignored.
            return this.TryCatchJson2(parameters, this.MinRoleJson( MaxRolePermissions.Administrator, this.BindModel<ServerSettings>((settings, o) =>
            {
                ChimeSettings.Logging.LogSql = settings.SQLLoggingEnabled;
                ChimeSettings.Logging.VerboseLoggingEnabled = settings.VerboseHttpLoggingEnabled;
                ChimeSettings.Logging.LogSignalREvents = settings.VerboseSignalRLoggingEnabled;
                // The stored setting is the negative of the UI flag: a request with
                // VerboseRoutingLoggingEnabled true stores DoNotLogRouting false.
                ChimeSettings.Logging.DoNotLogRouting = !settings.VerboseRoutingLoggingEnabled;
                ChimeSettings.Logging.LogIpc = settings.LogIpc;
                ChimeSettings.Logging.PurgeLogFiles = settings.LogPurgingEnabled;
                // The day count is copied as bound, with no range check in this handler.
                ChimeSettings.Logging.KeepLogsForDays = settings.LogPurgeDays;
                // A single Save after all seven assignments persists them together.
                ChimeSettings.Save();
                return this.SuccessResponse();
            })));
        }

        private object SaveDBSettings(object parameters)
        {
            return this.TryCatchJson2(parameters, this.MinRoleJson( MaxRolePermissions.Administrator, this.BindModel<ServerSettings>((settings, o) =>
            {
                // Of the bound ServerSettings, only the command timeout is taken. Logging fields
                // in the same body are left untouched here.
                ChimeSettings.DB.DBCommandTimeout = settings.DBCommandTimeout;
                ChimeSettings.Save();
                return this.SuccessResponse();
            })));
        }

        #endregion

        #region Languages

        private object GetLanguages(object parameters)
        {
            // The pairs are sorted by Value, so the list comes out in display-value order rather
            // than key order. This route has no MinRoleJson wrapper, so no Administrator level is
            // asked for.
            return this.TryCatchJson(parameters, p => NancyUtils.JsonResponse(AdminData.Instance.GetLanguages().OrderBy(kv => kv.Value)));
        }

        private object GetChimeLanguages(object parameters)
        {
            // Only the first element is returned, or the type's default when AdminData yields an
            // empty sequence.
            return this.TryCatchJson(parameters, p => NancyUtils.JsonResponse(AdminData.Instance.GetChimeLanguages().FirstOrDefault()));
        }

        private object CreateLanguage(object parameters)
        {
            return this.TryCatchJson(parameters, this.MinRoleJson( MaxRolePermissions.Administrator, p =>
            {
                // The body is bound inside the lambda with Bind rather than through BindModel, and
                // name and dir are passed straight to AdminData.
                var model = this.Bind<CreateLanguageModel>();
                DataLayer.AdminData.Instance.CreateLanguage(model.name, model.dir);
                return this.SuccessResponse();
            }));
        }

        #endregion

        #region ChimeHub

        /// <summary>
        /// The route stays registered but answers with a failure response carrying the text
        /// "Obsolete", so callers get a JSON failure rather than a missing route. The other three
        /// ChimeHub handlers below behave the same way.
        /// </summary>
        [Obsolete]
        private object GetChimeHubSettings(object parameters)
        {
            return this.TryCatchJson2(parameters, this.MinRoleJson( MaxRolePermissions.Administrator, p => this.FailureResponse("Obsolete")));
        }

        [Obsolete]
        private object SaveChimeHubSettings(object parameters)
        {
            return this.TryCatchJson2(parameters, this.MinRoleJson( MaxRolePermissions.Administrator, p => this.FailureResponse("Obsolete")));
        }

        [Obsolete]
        private object RestartChimeHubConnection(object parameters)
        {
            return this.TryCatchJson2(parameters, this.MinRoleJson( MaxRolePermissions.Administrator, p => this.FailureResponse("Obsolete")));
        }

        [Obsolete]
        private object RestartWebClient(object parameters)
        {
            return this.TryCatchJson2(parameters, this.MinRoleJson( MaxRolePermissions.Administrator, p => this.FailureResponse("Obsolete")));
        }

        #endregion

        #region Notifications

        private object GetNotifications(object parameters)
        {
            // No MinRoleJson wrapper here either, so no Administrator level is asked for before
            // the notifications are returned.
            return this.TryCatchJson(parameters, p => NancyUtils.JsonResponse(AdminData.Instance.GetNotifications()));
        }

        #endregion

        #region HTTP Settings

        private object GetHTTPSettings(object parameters)
        {
            // Uses the same HttpSettings shape that SetHTTPS returns, so the client can read
            // either response the same way.
            return this.TryCatchJson2(parameters, this.MinRoleJson( MaxRolePermissions.Administrator, p => NancyUtils.JsonResponse(HttpSettings())));
        }

        private object SetHTTPS(object parameters)
        {
            return this.TryCatchJson2(parameters, this.MinRoleJson( MaxRolePermissions.Administrator, p => {
                // The route value is assigned through dynamic, so its conversion to the setting's
                // type happens at run time, inside the TryCatchJson2 wrapper.
                ChimeSettings.WebServer.ForceHttps = ((dynamic)parameters).flag;
                ChimeSettings.Save();
                // The response is rebuilt from the settings after Save, so it reports the stored
                // state rather than echoing the request.
                return NancyUtils.JsonResponse(HttpSettings());
            }));
        }

        private static object HttpSettings()
        {
            // ForceSSL in the JSON maps to ForceHttps in the settings, and both base URLs are
            // returned alongside it.
            return new
            {
                ForceSSL = ChimeSettings.WebServer.ForceHttps,
                HttpUrl = ChimeSettings.WebServer.BaseHttpUrl,
                HttpsUrl = ChimeSettings.WebServer.BaseHttpsUrl
            };
        }

        #endregion

        #region Alert Settings

        private object GetAlertSettings(object parameters)
        {
            // The model's AlertTeamChannelId and AlertTeamChannelName map to the engine's
            // AlertGroupChannelId and AlertGroupChannelName. SaveAlertSettings applies the same
            // mapping in reverse.
            return this.TryCatchJson(parameters, this.MinRoleJson( MaxRolePermissions.Administrator, o => NancyUtils.JsonResponse(new GlobalAlertSettings
            {
                AlertParallelism = ChimeSettings.Engine.AlertParallelism,
                AlertTeamChannelId = ChimeSettings.Engine.AlertGroupChannelId,
                AlertTeamChannelName = ChimeSettings.Engine.AlertGroupChannelName
            })));
        }

        private object SaveAlertSettings(object parameters)
        {
            return this.TryCatchJson2(parameters, this.MinRoleJson( MaxRolePermissions.Administrator, this.BindModel<GlobalAlertSettings>((settings, o) =>
            {
                // Values are copied as bound, with no range check on AlertParallelism in this
                // handler.
                ChimeSettings.Engine.AlertParallelism = settings.AlertParallelism;
                ChimeSettings.Engine.AlertGroupChannelId = settings.AlertTeamChannelId;
                ChimeSettings.Engine.AlertGroupChannelName = settings.AlertTeamChannelName;
                ChimeSettings.Save();
                return this.SuccessResponse();
            })));
        }
        #endregion

        #region Application Refresh

        private object GetRefreshInterval(object parameters)
        {
            // The limits 10 and 300 sent to the client repeat the literals checked in
            // SetRefreshInterval. Change both places together, or the UI will offer values the
            // server rejects.
            return this.TryCatchJson(parameters, this.MinRoleJson( MaxRolePermissions.Administrator, o => NancyUtils.JsonResponse(new
            {
                longPollInterval = ChimeSettings.UI.LongPollInterval,
                minLongPollInterval = 10,
                maxLongPollInterval = 300
            })));
        }

        private object SetRefreshInterval(object parameters)
        {
            return this.TryCatchJson2(parameters, this.MinRoleJson( MaxRolePermissions.Administrator, this.BindModel<LongPollIntervalModel>((settings, o) =>
            {
                // The bounds are inclusive: 10 and 300 are accepted, while 9 or 301 gets a 406 Not
                // Acceptable with Success false, and nothing is saved.
                if (settings.longPollInterval < 10 ||
                    settings.longPollInterval > 300)
                {
                    return NancyUtils.JsonResponse(new
                    {
                        Message =
                            $"The refresh interval must be between {10} and {300} seconds.",
                        Label = "Invalid refresh interval",
                        Success = false
                    }).WithStatusCode(HttpStatusCode.NotAcceptable);
                }
                ChimeSettings.UI.LongPollInterval = settings.longPollInterval;
                ChimeSettings.Save();
                return this.SuccessResponse();
            })));
        }

        #endregion

        #region Presence Polling

        private object GetPresencePolling(object parameters)
        {
            // The model is built from the request URL, so values derived from it depend on the
            // address the admin used.
            return this.TryCatchJson(parameters, this.MinRoleJson( MaxRolePermissions.Administrator, o => NancyUtils.JsonResponse(PresencePollingModel.Create(Context.Request.Url))));
        }

        private object SetPresencePolling(object parameters)
        {
            return this.TryCatchJson2(parameters, this.MinRoleJson( MaxRolePermissions.Administrator, this.BindModel<PresencePollingModel>((settings, o) =>
            {
                ChimeSettings.Engine.PresencePollInterval = settings.PresenceInterval;
                ChimeSettings.Engine.DisablePresencePoll = settings.PresencePollingDisabled;
                // The old mode must be compared before it is overwritten on the next line.
                // Example: stored false and request true gives restart true; if the assignment
                // came first, the comparison would always be false.
                var restartPresencePolling = ChimeSettings.Engine.UseApplicationPresencePolling != settings.ApplicationPresencePollingMode;
                ChimeSettings.Engine.UseApplicationPresencePolling = settings.ApplicationPresencePollingMode;
                ChimeSettings.Save();
                // The restart runs after Save and only on a mode change. Changing only the
                // interval or the disabled flag saves the value without restarting.
                if (restartPresencePolling)
                {
                    PresencePoller.RestartPresencePolling(Context);
                }
                return this.SuccessResponse();
            })));
        }

        #endregion

        #region Message Logging

        private object GetMessageLoggingSetting(object parameters)
        {
            // The setting is stored as a negative, so it is inverted for the client.
            return this.TryCatchJson(parameters, this.MinRoleJson( MaxRolePermissions.Administrator, o => NancyUtils.JsonResponse(new
            {
                messageLoggingEnabled = !ChimeSettings.DB.DoNotLogMessages
            })));
        }

        private object SetMessageLoggingSetting(object parameters)
        {
            return this.TryCatchJson2(parameters, this.MinRoleJson( MaxRolePermissions.Administrator, p =>
            {
                // The route flag is cast to bool and negated. Example: flag true stores
                // DoNotLogMessages false, and the response negates it again to report
                // messageLoggingEnabled true.
                ChimeSettings.DB.DoNotLogMessages = !(bool)((dynamic)parameters).flag;
                ChimeSettings.Save();
                return NancyUtils.JsonResponse(new
                {
                    messageLoggingEnabled = !ChimeSettings.DB.DoNotLogMessages
                });
            }));
        }

        #endregion

        #region Clear Question After End of Chat

        private object GetClearQuestionSetting(object parameters)
        {
            return this.TryCatchJson(parameters, this.MinRoleJson( MaxRolePermissions.Administrator, o => NancyUtils.JsonResponse(new
            {
                clearQuestionEnabled = ChimeSettings.DB.ClearQuestionAtEnd
            })));
        }

        private object SetClearQuestionSetting(object parameters)
        {
            return this.TryCatchJson2(parameters, this.MinRoleJson( MaxRolePermissions.Administrator, p =>
            {
                // Unlike message logging, this flag is stored as given, with no inversion.
                ChimeSettings.DB.ClearQuestionAtEnd = ((dynamic)parameters).flag;
                ChimeSettings.Save();
                return NancyUtils.JsonResponse(new
                {
                    clearQuestionEnabled = ChimeSettings.DB.ClearQuestionAtEnd
                });
            }));
        }

        #endregion

        #region AgentPick Chat

        private object GetAgentPickChatAllowed(object parameters)
        {
            return this.TryCatchJson(parameters, this.MinRoleJson( MaxRolePermissions.Administrator, o => NancyUtils.JsonResponse(new
            {
                agentPickChatAllowed = ChimeSettings.UI.AgentPickChatAllowed
            })));
        }

        private object SetAgentPickChatAllowed(object parameters)
        {
            return this.TryCatchJson2(parameters, this.MinRoleJson( MaxRolePermissions.Administrator, p =>
            {
                // Stored as given, like ClearQuestion. The response reads the setting back after
                // Save.
                ChimeSettings.UI.AgentPickChatAllowed = ((dynamic)parameters).flag;
                ChimeSettings.Save();
                return NancyUtils.JsonResponse(new
                {
                    agentPickChatAllowed = ChimeSettings.UI.AgentPickChatAllowed
                });
            }));
        }

        #endregion

        #region Reports

        private object ReloadReports(object parameters)
        {
            return this.TryCatchJson2(parameters, this.MinRoleJson( MaxRolePermissions.Administrator, p =>
            {
                Log.Debug("Reloading reports");
                // Delegates to the static reload on ReportModule and returns success once that
                // call completes.
                ReportModule.ReloadReports();
                return this.SuccessResponse();
            }));
        }

        #endregion

        #region Online meetings

        private object SaveOnlineMeetingCreator(object parameters)
        {
            return this.TryCatchJson2(parameters, this.MinRoleJson( MaxRolePermissions.Administrator, p =>
            {
                // Only the username is taken from the bound settings and stored under the AzureAD
                // directory settings.
                var settings = this.Bind<OnlineMeetingCreatorSettings>();
                Log.Debug(settings.OnlineMeetingCreatorUsername);
                ChimeSettings.Directory.AzureAD.OnlineMeetingCreatorUsername = settings.OnlineMeetingCreatorUsername;
                ChimeSettings.Save();

                return this.SuccessResponse();
            }));
        }

        private object TestOnlineMeetingCreator(object parameters)
        {
            return this.TryCatchJson2(parameters, this.MinRoleJson( MaxRolePermissions.Administrator, p =>
            {
                var settings = this.Bind<OnlineMeetingCreatorSettings>();
                Log.Debug(settings.OnlineMeetingCreatorUsername);
                
                // Only a Graph directory helper can create a meeting. With any other helper the
                // test ends in a failure response.
                if (ADHelper.Get() is ADHelperGraph graphHelper)
                {
                    var task = graphHelper.CreateMeetingGetJoinUrl(settings.OnlineMeetingCreatorUsername);
                    // Result blocks until the task finishes. A failure during meeting creation
                    // surfaces here as an AggregateException and reaches the TryCatchJson2 wrapper
                    // instead of the success response.
                    var joinUrl = task.Result;
                    return this.SuccessResponse();
                }
                else
                {
                    // Reached when the active directory helper is not an ADHelperGraph, so no
                    // meeting is attempted.
                    return this.FailureResponse();
                }
            }));
        }

        #endregion
    }
}
