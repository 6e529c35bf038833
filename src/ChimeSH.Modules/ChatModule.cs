/*
 * Serves the web chat client page and its JSON endpoints for seekers of a queue, routed through
 * Nancy. The static constructor runs once and prepares the image folder and a shared SMTP helper,
 * which the offline form handler needs later. The main page handler gathers queue settings,
 * schedule, routing, client model and Direct Line credentials into one view model, and challenges
 * for OpenID Connect login first when the client model requires it. Other routes fetch Direct Line
 * tokens, pass seeker data and transcript choices to the queue process through IpcPipes, and end
 * chats by polling QueueConnectionMap for the seeker's session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Runtime.Caching;
using System.Runtime;
using System.Threading;
using System.Xml.Serialization;
using AdaptiveCards;
using CsQuery.ExtensionMethods.Internal;
using DataLayer;
using DataLayer.DTOs;
using DataLayer.DTOs.Alert;
using DataLayer.DTOs.Queue;
using DataLayer.DTOs.Report;
using Chime.Enums;
using log4net;
using Microsoft.Owin.Security;
using Nancy;
using Nancy.Json;
using Nancy.ModelBinding;
using Nancy.Security;
using QueueBot.Core.TextResources;
using Chime.Settings;
using ChimeSH.Model;
using ChimeSH.Model.Common;
using ChimeSH.Model.WebClient;
using Newtonsoft.Json;
using Queue = DataLayer.Data.Queue;
using Chime.Utils;
using QueueBot.Base;
using QueueBot.Teams;
using System.Net.Mail;
using ChimeSH.WebClientHub;
using HttpStatusCode = Nancy.HttpStatusCode;

namespace ChimeSH.Modules
{
	public class ChatModule : NancyModule
	{
		private static readonly ILog Log;
		/// <summary>
		/// Set only by SetupSMTP and shared by all instances; it stays null when the server,
		/// username or password setting is empty, and OfflineFormPost then throws.
		/// </summary>
		private static ISmtpHelper _smtpHelper;

		/// <summary>
		/// Exceptions here are logged, not rethrown, so a failure while creating the directory
		/// skips SetupSMTP and leaves _smtpHelper null for the life of the process.
		/// </summary>
		static ChatModule()
		{
			Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

			try
			{
				if (!System.IO.Directory.Exists(@"Content/Images/Webclients"))
				{
					System.IO.Directory.CreateDirectory(@"Content/images/Webclients");
				}

				SetupSMTP();
			}
			catch (Exception ex)
			{
				Log.Error("Exception in " + ex.TargetSite.Name, ex);
			}

		}

		public ChatModule() : base()
		{
			// Both paths share one handler; the {queueId:int} constraint on endChat means
			// non-integer ids do not match that route.
			Get["/webclient"] = Get["/webclient.html"] = WebClient;
			Get["/webclient/Status"] = WebClientStatus;
			Get["/webclient/GetStatus"] = GetWebClientStatus;
			Post["/webclient/offlineform"] = OfflineFormPost;
			Post["/webclient/SeekerData/{guid}"] = PostSeekerData;
			Post["/webclient/endChat/{queueId:int}/{guid}"] = EndChat;
			Get["/webclient/settings/{queueId}"] = GetWebClientSettings;
			Get["/webclient/outages/{queueId}"] = GetOutages;
			Post["/webclient/transcriptRequested/{queueId}/{sessionGuid}/{isRequested}"] = SetTranscriptRequested;
			Post["/webclient/{queueId}/GetToken"] = GetToken;
		}

		/// <summary>
		/// Trades the queue's stored Direct Line secret for a token by posting to the
		/// tokens/generate endpoint with the secret as a bearer header; only the ConversationID and
		/// Token fields survive the round trip through WebChatTokenResponse.
		/// </summary>
		private object GetToken(dynamic parameters)
		{
			return this.TryCatchJson2((object)parameters, o =>
			{
				int queueId = parameters.queueId;

				string secret = AlertData.Instance.GetLoginCredentialsForQueue(queueId).WebChatDirectLineToken;

				var directLineTokenRequest = new HttpRequestMessage(HttpMethod.Post,
					new Uri(Microsoft.Bot.Connector.DirectLine.DirectLineClient.DefaultBaseUri, "v3/directline/tokens/generate"));
				directLineTokenRequest.Headers.Authorization =
					new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", secret);

				// Waits synchronously on both the send and the body read, so the request thread
				// holds until Direct Line answers.
				var tokenResponse = new HttpClient().SendAsync(directLineTokenRequest).Result.Content
					.ReadAsStringAsync().Result;

				return NancyUtils.JsonResponse(JsonConvert.DeserializeObject<WebChatTokenResponse>(tokenResponse));
			});
		}

		/// <summary>
		/// Forwards the seeker's transcript choice to the queue process, keyed by queue id and
		/// session guid.
		/// </summary>
		private object SetTranscriptRequested(dynamic parameters)
		{
			return this.TryCatchJson2((object)parameters, o =>
			{
				int queueId = parameters.queueId;
				string sessionGuid = parameters.sessionGuid;
				bool isRequested = parameters.isRequested;
				IpcPipes.Instance.SetTranscriptRequestedForSession(queueId, sessionGuid, isRequested);

				return this.SuccessResponse();
			});
		}

		private object GetOutages(dynamic parameters)
		{
			return this.TryCatchJson2((object)parameters, o =>
			{
				int queueId = parameters.queueId;

				return NancyUtils.JsonResponse(OutageData.Instance.GetActiveOutagesInQueue(queueId));
			});
		}

		/// <summary>
		/// Returns the queue's default client model, the same lookup WebClient falls back to when
		/// no wcid is given, together with the queue id and name.
		/// </summary>
		private object GetWebClientSettings(dynamic parameters)
		{
			return this.TryCatchJson2((object)parameters, o =>
			{
				int queueId = parameters.queueId;
				string queueName = QueueData.Instance.GetQueueName(queueId);

				return NancyUtils.JsonResponse(new
				{
					ClientModel = AdminData.Instance.GetWebClientModel(AdminData.Instance.GetWebClientForQueue(queueId)),
					QueueId = queueId,
					QueueName = queueName
				});
			});
		}

		/// <summary>
		/// Server, username and password must all be non-empty; port, sender address and SSL flag
		/// are passed on as they are.
		/// </summary>
		private static void SetupSMTP()
		{
			string smtpServer = ChimeSettings.Smtp.SmtpServer;
			int smtpPort = ChimeSettings.Smtp.SmtpPort;
			string smtpUsername = ChimeSettings.Smtp.SmtpUsername;
			string smtpFrom = ChimeSettings.Smtp.SmtpSenderAddress;
			string smtpPassword = ChimeSettings.Smtp.SmtpPasswordClear;
			bool smtpUseSSL = ChimeSettings.Smtp.SmtpUseSSL;

			if (!string.IsNullOrEmpty(smtpServer) && !string.IsNullOrEmpty(smtpUsername) &&
				!string.IsNullOrEmpty(smtpPassword))
			{
				_smtpHelper = new SmtpHelper(
					smtpServer,
					smtpPort,
					smtpUsername,
					smtpFrom,
					smtpPassword,
					smtpUseSSL
				);
				Log.Debug($"New SMTPHelper with username {smtpUsername} for Web Client offline handler");
			}
			else
			{
				Log.Warn($"SMTP settings not valid, Web Client offline handler cannot send email");
			}
		}

		private object WebClientStatus(dynamic o)
		{
			var results = QueueAvailabilities();

			return View["Views/webClientStatus", results];
		}

		private object GetWebClientStatus(dynamic o)
		{
			return NancyUtils.JsonResponse(QueueAvailabilities());
		}

		/// <summary>
		/// Builds (queue id, name, open) tuples. Example: queue 3 reported offline with rollover
		/// queue 7 online gives (3, name, true); a queue without a rollover keeps its reported
		/// state.
		/// </summary>
		private static List<Tuple<int, string, bool>> QueueAvailabilities()
		{
			var availabilities = QueueController.GetQueueAvailabilities();

			// Only consider a queue as closed if it and its rollover queue are closed
			foreach (int queueId in availabilities.Keys.ToList())
			{
				var rolloverId = QueueData.Instance.GetRoutingSettingsForQueue(queueId).RolloverQueueId;
				var rolloverOpen = rolloverId != null && QueueController.IsQueueOnline((int)rolloverId);
				availabilities[queueId] = availabilities[queueId] || rolloverOpen;
			}

			var queues = QueueData.Instance.GetQueues();
			// Queues that GetQueueAvailabilities did not report are added as closed, so every
			// queue from GetQueues appears in the result.
			foreach (QueueGridData queue in queues.Where(q => !availabilities.ContainsKey(q.id)))
			{
				availabilities.Add(queue.id, false);
			}

			return availabilities.Select(kv => new Tuple<int, string, bool>(kv.Key, QueueData.Instance.GetQueueName(kv.Key),
				kv.Value)).ToList();
		}

		/// <summary>
		/// Mails the seeker's question from the seeker's address to the queue's QueueEmail. The
		/// send is not awaited, so the confirmation view is returned whatever the delivery outcome.
		/// </summary>
		private object OfflineFormPost(dynamic parameters)
		{
			return this.TryCatchView((object)parameters, this.BindModel<WebChatOfflineFormModel>(
				(model, o) =>
				{

					QueueSettings queueSettings = DataLayer.QueueData.Instance.GetQueueSettings(model.queue);

					MailMessage message = new MailMessage(model.seekeremail, queueSettings.QueueEmail,
						$"Offline Queue Message for {queueSettings.name}",
						$"{model.question}\n\nFrom:\t{model.name}\n\t{model.seekeremail}");

					// The message is built before this check; a null helper throws, and
					// TryCatchView handles the exception.
					if (_smtpHelper == null)
					{
						throw new InvalidOperationException($"Cannot send email at this time.");
					}
					_smtpHelper.SendEmailAsync(message);

					return View["Views/WebClient/_emailSent", new EmailSentModel("Your message has been received")];
				}));
		}

		private object WebClient(dynamic o)
		{
			try
			{

				// If there's no queueId in the request, set this to -1 to invalidate it...
				int queueId = NancyUtils.GetQueryParam(Request, "id", -1);
				// A wcid picks a specific client model; -1, or an id with no model, falls back to
				// the queue's configured client.
				int webClientId = NancyUtils.GetQueryParam(Request, "wcid", -1);

				bool webclientServicesOn = true;

				string smtpServer = ChimeSettings.Smtp.SmtpServer;
				string smtpUsername = ChimeSettings.Smtp.SmtpUsername;
				string smtpPassword = ChimeSettings.Smtp.SmtpPassword;

				// isEmailAvailable depends only on the global SMTP settings, and
				// isOfflineEmailAvailable only on the queue's own address; the view receives both
				// separately.
				bool isEmailAvailable = !string.IsNullOrEmpty(smtpServer) && !string.IsNullOrEmpty(smtpUsername) &&
										!string.IsNullOrEmpty(smtpPassword);

				QueueSettings queueSettings = QueueData.Instance.GetQueueSettings(queueId);
				var isOfflineEmailAvailable = !queueSettings.QueueEmail.IsNullOrEmpty();

				String hostName;
				try
				{
					// Reverse DNS of the caller's address; a lookup failure gives placeholder text
					// instead of failing the page.
					hostName = Dns.GetHostEntry(Context.Request.UserHostAddress).HostName;
				}
				catch (Exception)
				{
					hostName = "Could not determine host";
				}

				var tags = BestMatchData.Instance.GetQueueRoutingTags(queueId)
					.Select(s => s.Text)
					.ToList();

				RoutingParameters routingParameters = QueueData.Instance.GetRoutingParametersForQueue(queueId);
				RouteMethods routingMethod = RoutingUtils.ParseRoutingParameters(routingParameters.RouteMethod,
					routingParameters.RouteByPriority);
				QueueLoginCredentials webchatQueueLoginCredentials =
					AlertData.Instance.GetLoginCredentialsForQueue(queueId);

				// Client Model
				WebClientModel clientModel = null;
				if (webClientId != -1)
				{
					clientModel = AdminData.Instance.GetWebClientModel(webClientId);
				}
				if (clientModel == null)
				{
					clientModel = AdminData.Instance.GetWebClientModel(AdminData.Instance.GetWebClientForQueue(queueId));
				}

				ScheduleRecord schedule = EngineData.Instance.GetScheduleForQueue(queueId);
				QueueTextResource qtr = QueueData.Instance.GetQueueTextResource(queueId);

				var variables = new WebClientSystemVariables(QueueData.Instance.GetQueueUri(queueId), String.Empty, new Dictionary<string, string>(),
					schedule);
				string offlineQueueMessage;
				using (var templater = new QueueTextResourceTemplater(qtr))
				{

					offlineQueueMessage = templater.GenerateTextResource(TextResourceTypes.WEBCHAT_OFFLINE, variables)
						.RenderDisplayText();
				}

				//should this queue be open right now?
				DateTimeInterval interval = schedule?.ScheduleFor(DateTimeOffset.Now); //Time.Now is local to this server.
				// With no schedule the queue counts as in hours; with a schedule, the current
				// interval must exist and contain now. In both cases the queue process must also
				// be running. Example: a schedule whose ScheduleFor returns null gives false.
				bool shouldBeOnline = (schedule == null ||
									  (interval != null && interval.ContainsTime(DateTime.UtcNow))) &&
									  QueueController.IsQueueProcessRunning(queueId);

				// Any configured rollover queue forces ShouldBeOnline to true, whatever the
				// schedule or process state.
				if (queueSettings.rolloverQueueId != null)
				{
					shouldBeOnline = true;
				}

				// If the web chat is configured for authentication, and
				// the user hasn't yet logged in, go to the login page
				// and return 401 unauthorized...
				if (clientModel.AuthenticateSeeker &&
					Context.GetMSOwinUser() == null)
				{
					IAuthenticationManager auth = Context.GetAuthenticationManager(false);
					AuthenticationProperties authenticationProperties = new AuthenticationProperties()
					{
						RedirectUri = Request.Url,
						IsPersistent = true,
						AllowRefresh = true
					};
					// The challenge carries the current URL as RedirectUri, so after login the
					// browser comes back with the same id and wcid; the 401 returned here goes
					// back with the challenge recorded.
					auth.Challenge(authenticationProperties, "OpenIdConnect");
					return HttpStatusCode.Unauthorized;
				}

				// IsQueueOnline reflects the queue's live state, while ShouldBeOnline reflects
				// schedule and rollover; the view receives both.
				WebchatModel model = new WebchatModel(Context)
				{
					QueueID = queueId,
					IsPreview = false,
					IsEmailAvailable = isEmailAvailable,
					IsOfflineEmailAvailable = isOfflineEmailAvailable,
					BestMatchTags = tags,
					RouteMethod = routingMethod,
					ClientModel = clientModel,
					Outages = OutageData.Instance.GetActiveOutagesInQueue(queueId),
					IsQueueOnline = (QueueController.IsQueueOnline(queueId) & webclientServicesOn),
					WebclientServiceStatus = webclientServicesOn,
					ShouldBeOnline = shouldBeOnline,
					OfflineQueueMessage = offlineQueueMessage,
					SeekerHostName = hostName,
					Schedule = schedule,
					DirectLineSecret = webchatQueueLoginCredentials.WebChatDirectLineToken,
					ShowQnA = clientModel.ShowQnA
				};

				return View["Views/WebClient/WebChat", model];
			}
			catch (Exception ex)
			{
				// Any failure in the lookups above, including a queue with no settings, renders
				// the shared error view with the exception message.
				Log.Error("Exception in " + ex.TargetSite.Name, ex);

				return View["Views/Shared/Error", new ErrorModel(ex.Message, Context)];
			}
		}

		/// <summary>
		/// Target for deserializing the Direct Line token reply; JSON.NET matches property names
		/// case-insensitively.
		/// </summary>
		public class WebChatTokenResponse
		{
			public string ConversationID { get; set; }
			public string Token { get; set; }
		}

		/// <summary>
		/// Stores the seeker data locally in SeekerDataQueue and also pushes it to the queue
		/// process, both keyed by the guid from the route.
		/// </summary>
		private object PostSeekerData(object parameters)
		{
			return this.TryCatchJson(parameters, this.BindModel<SeekerDataModel>(
				(sd, o) =>
				{
					string guid = ((dynamic)parameters).guid;

					SeekerDataQueue.AddSeekerData(guid, sd.SeekerData);

					IpcPipes.Instance.PushSeekerData(guid, sd.SeekerData);

					return this.SuccessResponse();
				}));
		}

		public class SeekerDataModel
		{
			// ReSharper disable once UnusedAutoPropertyAccessor.Global
			public Dictionary<string, string> SeekerData { get; set; }
		}

		/// <summary>
		/// Reads the whole request body as one JSON string and deserializes it directly, so the
		/// dictionary keys keep the casing the client sent.
		/// </summary>
		public class SeekerDataModelBinder : IModelBinder
		{
			public object Bind(NancyContext context, Type modelType, object instance, BindingConfig configuration,
				params string[] blackList)
			{
				var body = context.Request.Body;
				using (var reader = new System.IO.StreamReader(body))
				{
					var stringified = reader.ReadToEnd();

					var js = new JavaScriptSerializer
					{
						RetainCasing = true // Do NOT lower-case all props!
					};

					return js.Deserialize<SeekerDataModel>(stringified);
				}
			}

			public bool CanBind(Type modelType)
			{
				return modelType == typeof(SeekerDataModel);
			}
		}

		private object EndChat(dynamic parameters)
		{
			return this.TryCatchJson2((object)parameters, Ignore =>
			{
				// ReSharper disable once UnusedVariable
				int trash = parameters.queueId;
				var guid = (string)parameters.guid;

				// Polls for up to five seconds at 250 ms intervals, about 20 lookups, because the
				// seeker's session may not be registered yet when the end request arrives.
				var endtime = DateTime.UtcNow.AddSeconds(5);
				QueueConnectionMap.IncomingSession incomingSession = null;
				//spin for a bit because of latency
				Log.Debug($"Searching for web client seeker chat with user {guid}");
				while (incomingSession == null && DateTime.UtcNow < endtime)
				{
					incomingSession = QueueConnectionMap.Instance.GetRecordBySender(guid);
					if (incomingSession == null)
					{
						Thread.Sleep(250);
					}
				}

				if (incomingSession != null)
				{
					IpcPipes.Instance.EndSeekerChat(incomingSession.QueueId, incomingSession.ChatId);
					return this.SuccessResponse();
				}

				// Couldn't find matching session so fail with 400
				Log.Warn($"Unable to find web client seeker chat with user {guid}");
				// Dumps the connection map to the log for diagnosis before the 400 response is
				// returned.
				QueueConnectionMap.Instance.Print();
				return this.FailureResponse($"No session found with id {guid}").WithStatusCode(HttpStatusCode.BadRequest);
			});
		}
	}
}
