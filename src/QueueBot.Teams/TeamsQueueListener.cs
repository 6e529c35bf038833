/*
 * Screens each incoming bot chat for one queue and turns accepted chats into seeker requests,
 * while a TeamsAliasManager runs the queue's alias bots. OnCallReceived checks the latest activity
 * in a fixed order: a missing sender id, then a survey postback, a bot-check flag, a seeker who is
 * an active expert, and an "/end" refresh. Each check that matches ends the session with a
 * BotChatSessionEndedReason. A chat that passes every check gets a connection with its session
 * GUID and merged seeker data, and is raised through OnSeekerRequestReceived. GetSeekerData builds
 * that data as string pairs from the activity, filled in from the Teams member roster or from web
 * chat channel data. Start and Stop sign alias bots in and out, and GetBotCredentials matches a
 * bot channel account to the primary or an alias credential.
 */
using DataLayer;
using log4net;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Activity = Microsoft.Bot.Schema.Activity;
using System.Globalization;
using System.Linq;
using System.Net.Mail;
using System.Threading.Tasks;
using Chime.DirectoryServices;
using Chime.Enums;
using Chime.Utils;
using Microsoft.Bot.Connector.Authentication;
using Microsoft.Bot.Schema;
using Microsoft.Bot.Schema.Teams;
using Newtonsoft.Json;
using QueueBot.Base;
using QueueBot.Interfaces;
using DataLayer.DTOs.Alert;
using DataLayer.DTOs.Queue;

namespace QueueBot.Teams
{
	public class TeamsQueueListener : QueueListenerBase
	{
		private static readonly ILog Log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
		/// <summary>
		/// Only Start and Stop change this flag, and each sets it before awaiting the alias
		/// manager, so a failed sign-in still leaves it true.
		/// </summary>
		private bool _running;
		private readonly TeamsAliasManager _aliasManager;

		public override bool Running => _running;

		public TeamsQueueListener(IIMQueue imQueue, QueueLoginCredentials creds, List<QueueLoginCredentials> aliases = null) : base(imQueue, creds, aliases)
		{
			// The manager gets this listener, and its state-change events are passed on through
			// the base class's OnAliasStateChanged.
			_aliasManager = new TeamsAliasManager(this);
			_aliasManager.AliasStateChanged += (sender, args) =>
			{
				OnAliasStateChanged(args);
			};
		}

		public override async Task Start()
		{
			_running = true;
			await _aliasManager.SignInAllAliasDispatchers();
		}

		public override async Task Stop()
		{
			_running = false;
			await _aliasManager.ShutdownAllAliases();
		}

		public override IEnumerable<AliasDispatcherHealth> AliasErrors => _aliasManager.GetErrors();

		/// <summary>
		/// This returns the credentials' Uri, not Creds.BotId, which GetBotCredentials compares
		/// against.
		/// </summary>
		public string BotId => Creds.Uri;
		

		public override async Task RestartAlias(SipUri uri)
		{
			// The base dispatcher update runs before the alias restart, the same order
			// UpdateAliasDispatchers uses.
			await base.UpdateAliasDispatchers();
			await _aliasManager.RestartAlias(uri);
		}

		public override async Task UpdateAliasDispatchers()
		{
			await base.UpdateAliasDispatchers();
			await _aliasManager.Update();
		}

		/// <summary>
		/// Returns true when the form was taken as a survey, including one for an already rated
		/// session, and false when no positive SessionId parses or storing throws. The JSON round
		/// trip sits outside the try, so a value that is not a JSON object throws to
		/// OnCallReceived, which ends the chat as IncomingChatError.
		/// </summary>
		internal async Task<bool> HandleSurveyPostback(BotChatSession session, object formData)
		{
			var raw = JsonConvert.DeserializeObject<Dictionary<string, object>>(JsonConvert.SerializeObject(formData));
			// Keys are matched case-insensitively, so "sessionId", "SessionId" and "SESSIONID" all
			// match.
			var data = new Dictionary<string, object>(raw, StringComparer.OrdinalIgnoreCase);
			// ToString lets both numeric and string JSON values parse, so 42 and "42" both give
			// session 42.
			if (data.TryGetValue("SessionId", out var sessionIdRaw) && int.TryParse(sessionIdRaw.ToString(), out var sessionId))
			{
				if (sessionId <= 0)
				{
					return false;
				}
				if (DashboardData.Instance.AlreadyRated(sessionId))
				{
					// Returning true makes the caller end the chat as SurveyPostBack, so nothing
					// is stored a second time.
					return true; // True to avoid AdaptiveCard error from submitting to a bot multiple times. 
				}
				try
				{
					bool hasRating = data.TryGetValue("seekerRating", out var seekerRatingRaw);
					bool hasSeekerComment = data.TryGetValue("seekerComment", out var seekerCommentRaw);

					// seekerRatingRaw is null when the key is absent, hence the ?. operator. Only
					// 1 to 5 is kept: "0", "6" or "abc" drop the rating, but a comment is still
					// stored.
					bool hasValidRating = int.TryParse(seekerRatingRaw?.ToString(), out int seekerRating) && seekerRating > 0 && seekerRating <= 5;

					// A comment and a valid rating are stored in one call; otherwise each part is
					// stored on its own when present.
					if (hasRating && hasValidRating && hasSeekerComment)
					{
						DashboardData.Instance.AddSeekerCommentRatingForSession(sessionId, seekerRating, seekerCommentRaw?.ToString());
					}
					else
					{
						if (hasRating && hasValidRating)
						{
							DashboardData.Instance.AddSeekerRatingForSession(sessionId, seekerRating);
						}
						if (hasSeekerComment)
						{
							DashboardData.Instance.AddSeekerCommentForSession(sessionId, seekerCommentRaw?.ToString());
						}
					}

					// IsResolved is optional. A JSON true turns into "True", which bool.TryParse
					// accepts.
					if (data.TryGetValue("IsResolved", out var isResolvedRaw) && bool.TryParse(isResolvedRaw?.ToString(), out var isResolved))
					{
						DashboardData.Instance.ResolveSession(sessionId, isResolved);
					}

					//Send Post Survey/Feedback message to Seeker BEGIN
					try
					{
						// The anonymous object is empty, so the template gets no values.
						var msg = Queue.QueueTextResourceTemplater.GenerateTextResource(TextResourceTypes.PostChatFeedbackAcknowledgement, new
						{
						});
						var resource = new RenderedTextResource(msg, sessionId);

						await session.SendMessageToUser(resource.Text, new ChimeAttachmentData(resource.Attachments));
					}
					catch (Exception exc)
					{
						Log.Error($"Exception in {exc.TargetSite.Name}", exc);
					}
					//Send Post Survey/Feedback message to Seeker END

					return true;
				}
				catch (Exception ex)
				{
					// A storage error falls through to false, and OnCallReceived then handles the
					// activity as an ordinary chat.
					Log.Error($"Exception in {ex.TargetSite.Name}: {ex.Message}", ex);
				}
			}

			return false;
		}

		/// <summary>
		/// Every rejection ends the session with its own reason and returns. Any exception ends it
		/// as IncomingChatError.
		/// </summary>
		public async Task OnCallReceived(BotChatSession session)
		{
			try
			{
				var mostRecent = session.MostRecentActivity();
				if (string.IsNullOrEmpty(mostRecent.From.Id))
				{
					try
					{
						await session.SendMessageToUser("ERROR - activity.from.id cannot be null");
					}
					catch (Exception ex)
					{
						Log.Error($"Exception in {ex.TargetSite.Name}: {ex.Message}", ex);
					}

					await session.OnChatEnded(BotChatSessionEndedReason.IncomingChatError);
					return;
				}

				// Any activity that carries a Value is first tried as a survey. If it is not
				// handled, handling goes on below.
				if (mostRecent.Value != null)
				{
					var surveyHandled = await HandleSurveyPostback(session, mostRecent.Value);
					if (surveyHandled)
					{
						await session.OnChatEnded(BotChatSessionEndedReason.SurveyPostBack);
						return;
					}
				}

				// GetSeekerData catches its own errors, so the dictionary may be only partly
				// filled.
				var seekerData = await GetSeekerData(session);
				if (seekerData.TryGetValue("botcheck", out var botcheck) && 
				    bool.TryParse(botcheck, out var isBotcheck) && 
				    isBotcheck)
				{
					Log.Debug("Automated bot check request");
					await session.SendMessageToUser("Bot check request received");
					await session.OnChatEnded(BotChatSessionEndedReason.BotCheckRequest);
					return;
				}

				// A samaccountName value is given a "sip:" prefix; otherwise the sip entry is used
				// as it is. When neither key is present, seekerUri stays null.
				if (seekerData.TryGetValue("samaccountName", out var seekerUri))
				{
					seekerUri = "sip:" + seekerUri;
					Log.Debug($"Seeker URI: {seekerUri}");
					if (ExpertList.IsActiveExpertInQueue(seekerUri))
					{
						Log.Debug($"Seeker {seekerUri} is an enabled expert in the queue");
						ExpertList.DebugLogExperts();
						await RejectExpertHittingQueue(session, seekerUri);
						await session.OnChatEnded(BotChatSessionEndedReason.SeekerIsAgentInQueue);
						return;
					}
				}
				else if (seekerData.TryGetValue("sip", out seekerUri))
				{
					Log.Debug($"Seeker URI: {seekerUri}");
					if (ExpertList.IsActiveExpertInQueue(seekerUri))
					{
						Log.Debug($"Seeker {seekerUri} is an enabled expert in the queue");
						ExpertList.DebugLogExperts();
						await RejectExpertHittingQueue(session, seekerUri);
						await session.OnChatEnded(BotChatSessionEndedReason.SeekerIsAgentInQueue);
						return;
					}
				}

				// The first message's text must equal "/end" exactly and case-sensitively. This
				// check runs only after the expert check.
				if (session.FirstMessage().Text == "/end")
				{
					await session.OnChatEnded(BotChatSessionEndedReason.ErroneousWebClientRefresh);
					return;
				}

				// A null seekerUri falls back to the sender's channel id.
				var conn = new IncomingTeamsChatConnection(session, Queue.QueueName, Queue.ID, seekerUri ?? session.Sender.ID);

				if (seekerData.ContainsKey("sessionGuid"))
				{
					// A rollover replaces the supplied GUID with a new one before it is set, so
					// the GUID applied never equals the one passed in.
					if (seekerData.ContainsKey("rolloverFromSession"))
					{
						seekerData["sessionGuid"] = Guid.NewGuid().ToString();
					}

					try
					{
						conn.SetSessionGuid(seekerData["sessionGuid"]);
					}
					catch (SessionAlreadyHandledException)
					{
						if (seekerData.TryGetValue("webVisitor", out var isWebVisitor) && bool.TryParse(isWebVisitor, out var isWeb) && isWeb)
						{
							await session.SendMessageToUser("Please start a new chat");
							await session.OnChatEnded(BotChatSessionEndedReason.WebClientChatAlreadyEnded);
							return;
						}
					}
				}

				// The merge runs after the GUID step, so the merged data holds any replaced
				// sessionGuid.
				conn.MergeSeekerData(seekerData);
				OnSeekerRequestReceived(conn);
			}
			catch (Exception ex)
			{
				Log.Error($"TeamsQueueListener.OnCallReceived(): Exception in {ex.TargetSite.Name}", ex);
				await session.OnChatEnded(BotChatSessionEndedReason.IncomingChatError);
			}
		}

		private async Task RejectExpertHittingQueue(BotChatSession session, string seekerUri)
		{
			try
			{
				// The message is rendered with session id -1. A failure is only logged, and the
				// caller still ends the chat.
				var resource = new RenderedTextResource(GenerateExpertQueueMessage(seekerUri), -1);
				await session.SendMessageToUser(resource.Text, new ChimeAttachmentData(resource.Attachments));
			}
			catch (Exception ex)
			{
				Log.Error("Exception in RejectExpertHittingQueue", ex);
			}
		}

		/// <summary>
		/// Fills base keys first. Teams chats are then enriched from the conversation roster and
		/// return early, and web channels are enriched from channel data. Any other channel keeps
		/// only the base keys. An exception returns whatever was filled so far.
		/// </summary>
		private static async Task<Dictionary<string, string>> GetSeekerData(BotChatSession session)
		{
			var seekerData = new Dictionary<string, string>();
			try
			{
				var activity = session.MostRecentActivity();
				var seekerDn = session.Sender.Name;
				seekerData["SeekerDN"] = seekerDn;
				seekerData["question"] = GetQuestionText(activity);
				seekerData["sip"] = session.Sender.ID;
				seekerData["entryPoint"] = session.Bot.ID;
				// The default is false; only the web channel branch sets it to true.
				seekerData["webVisitor"] = false.ToString();
				seekerData["AadObjectId"] = activity.From.AadObjectId;
				seekerData["locale"] = activity.Locale;
				if (activity.LocalTimestamp.HasValue)
				{
					// The offset is stored in minutes with invariant culture: UTC+05:30 gives
					// "330" and UTC-08:00 gives "-480".
					seekerData["seekerOffsetMinutes"] = activity.LocalTimestamp.Value.Offset.TotalMinutes.ToString(CultureInfo.InvariantCulture);
				}
				if (activity.Entities != null)
				{
					var clientInfo = activity.Entities.FirstOrDefault(e => e.Type == "clientInfo")?.GetAs<ClientInfo>();
					if (clientInfo != null)
					{
						seekerData["country"] = clientInfo.Country;
						seekerData["platform"] = clientInfo.Platform;
					}
				}

				// A chat counts as Teams by channel id, or when the sender id starts with "29:".
				if (activity.ChannelId == "msteams" || IsTeamsAddress(activity.From))
				{
					// Registers the service URL as trusted with no expiry, so the connector
					// attaches the bot's token to calls to it.
					AppCredentials.TrustServiceUrl(activity.ServiceUrl, DateTime.MaxValue);
					seekerData["chatType"] = "Teams";

					var credentials = session.BotCredentials;
					using (var connector = new CustomConnector(new Uri(activity.ServiceUrl), credentials))
					{
						try
						{
							// First throws when the sender is not in the member list. The general
							// catch logs it, and the base values remain without samaccountName.
							var from = (await connector.GetConversationMembersAsync(activity.Conversation.Id)).First(ca => ca.Id == activity.From.Id).AsTeamsChannelAccount();
							seekerData["domainAuthenticated"] = true.ToString();
							seekerData["firstName"] = from.GivenName;
							seekerData["lastName"] = from.Surname;
							seekerData["email"] = from.Email;
							seekerData["samaccountName"] = from.UserPrincipalName;
							// sip is replaced by "sip:" plus the UPN, while samaccountName holds
							// the bare UPN, which OnCallReceived prefixes itself.
							seekerData["sip"] = "sip:" + from.UserPrincipalName;
						}
						catch (ErrorResponseException rex)
						{
							Log.Error($"Exception in {rex.TargetSite.Name}", rex);
							if (rex.Body?.Error != null)
							{
								Log.Error($"{rex.Body.Error.Code}: {rex.Body.Error.Message}");
							}
						}
						catch (Exception ex)
						{
							Log.Error($"Exception in {ex.TargetSite.Name}", ex);
						}
					}

					seekerData = AddWebClientSeekerData(activity.Conversation.Id, seekerData);

					// The Teams path returns here and never reads channel data.
					return seekerData;
				}
				if (activity.ChannelId == "webchat" || activity.ChannelId == "directline" || activity.ChannelId == "ChimeHttp")
				{
					seekerData["webVisitor"] = true.ToString();
					seekerData["chatType"] = "WebClient";

					seekerData = AddWebClientSeekerData(session.Sender.ID, seekerData);
					seekerData = AddWebClientSeekerData(activity.Conversation.Id, seekerData);
					// sessionGuid is set after both calls, so the conversation id overrides
					// anything they added. Channel data applied next can still replace it.
					seekerData["sessionGuid"] = activity.Conversation.Id;

					seekerData = CollectSeekerDataFromChannelData(activity, seekerData);
				}
			}
			catch (Exception ex)
			{
				Log.Error($"Exception in {ex.TargetSite.Name}", ex);
			}

			return seekerData;
		}

		private static string GetQuestionText(Activity activity)
		{
			var question = activity.Text ?? string.Empty;
			question = question.Trim();
			// The pattern is greedy and runs after Trim. "<at>Bot</at> help" becomes " help" with
			// a leading space, and in "<at>A</at> hi <at>B</at>" everything from the first tag to
			// the last is removed.
			question = System.Text.RegularExpressions.Regex.Replace(question, "<at>.*</at>", string.Empty);
			return question;
		}

		/// <summary>
		/// A null account gives false.
		/// </summary>
		private static bool IsTeamsAddress(ChannelAccount senderChannel) => senderChannel?.Id.StartsWith("29:") ?? false;

		public static Dictionary<string, string> CollectSeekerDataFromChannelData(Activity activity, Dictionary<string, string> seekerData)
		{
			try
			{
				// Values become strings; a nested object makes the conversion throw, which is
				// logged and leaves seekerData as it is so far.
				var channelData = JsonConvert.DeserializeObject<Dictionary<string, string>>(JsonConvert.SerializeObject(activity.ChannelData));
				if (channelData != null)
				{
					var props = SeekerDataProps.AllKeys;
					var isAdapterAccountData = false;
					foreach (var kv in channelData)
					{
						// A key that matches a known property name in any case is stored under the
						// known spelling; other keys are stored as they are. Both overwrite
						// existing entries.
						var prop = props.FirstOrDefault(p => string.Equals(p, kv.Key, StringComparison.OrdinalIgnoreCase));
						if (prop != null)
						{
							isAdapterAccountData = true;
							seekerData[prop] = kv.Value;
						}
						else
						{
							seekerData[kv.Key] = kv.Value;
						}
					}
					if (isAdapterAccountData)
					{
						seekerData["chatType"] = "Bot";
					}

					// ChimeWebClient=true overrides the "Bot" chat type set above.
					if (channelData.TryGetValue("ChimeWebClient", out var isWebClientRaw) &&
						bool.TryParse(isWebClientRaw, out bool isWebClientVal) &&
						isWebClientVal)
					{
						seekerData["chatType"] = "WebClient";
					}
				
					try
					{
						// The sender id becomes the email only when MailAddress parses it;
						// otherwise only a warning is logged.
						var address = new MailAddress(activity.From.Id);
						seekerData["email"] = activity.From.Id;
					}
					catch
					{
						Log.Warn($"activity.From.Id = {activity.From.Id} is not an email address");
					}
				}
			}
			catch (Exception ex)
			{
				Log.Error($"Exception in {ex.TargetSite.Name}: {ex.Message}", ex);
			}

			return seekerData;
		}

		/// <summary>
		/// With no channel account the primary credentials are returned. An id starting with "28:"
		/// has the prefix removed and is matched by app id, so "28:abc" looks for "abc". Any other
		/// id is matched by username on the text before '@'. Returns null when nothing matches.
		/// </summary>
		public override Microsoft.Bot.Connector.Authentication.MicrosoftAppCredentials GetBotCredentials(ChannelAccount botChannel = null)
		{
			var creds = new MicrosoftAppCredentials(Creds.BotId, Creds.ClearPassword);
			if (botChannel == null)
			{
				return creds;
			}

			// Personal says this is our Bot
			if (botChannel.Id?.StartsWith("28:") ?? false)
			{
				var botId = botChannel.Id?.Replace("28:", string.Empty);
				if (botId == Creds.BotId)
				{
					return creds;
				}
				var alias = AliasCreds.FirstOrDefault(c => c.BotId == botId);
				if (alias != null)
				{
					return new MicrosoftAppCredentials(alias.BotId, alias.ClearPassword);
				}
			}
			else
			{
				var botName = botChannel.Id?.Split('@').FirstOrDefault();
				// string.Equals compares ordinally and case-sensitively.
				if (string.Equals(botName, Creds.Username))
				{
					return creds;
				}
				var alias = AliasCreds.FirstOrDefault(c => c.Username == botName);
				if (alias != null)
				{
					return new MicrosoftAppCredentials(alias.BotId, alias.ClearPassword);
				}
			}

			return null;
		}

		public MicrosoftAppCredentials GetAvailableAlias(int expertID, int sessionId, out List<int> activeSessionIds)
		{
			return _aliasManager.GetAvailableAlias(expertID, sessionId, out activeSessionIds);
		}

		public void ReleaseAlias(MicrosoftAppCredentials creds, IExpert expert, int sessionId)
		{
			// The app id is converted to a SipUri so the manager can identify the alias.
			_aliasManager.ReleaseAlias((SipUri)creds.MicrosoftAppId, expert, sessionId);
		}

		public override void OnSessionEnded(int sessionId)
		{
			// Errors are logged and swallowed, so ending a session never throws from here.
			try
			{
				_aliasManager.RemoveSession(sessionId);
			}
			catch (Exception ex)
			{
				Log.Error($"Exception in {ex.TargetSite.Name}", ex);
			}
		}

		public void PrintAllConnections() => _aliasManager.PrintAllConnections();
		/// <summary>
		/// Unlike the credential overload, this one releases by session id and agent id.
		/// </summary>
		public void ReleaseAlias(int sessionID, int agentID) => _aliasManager.ReleaseAlias(sessionID, agentID);
		public void ClearAliases(int sessionID) => _aliasManager.ClearAliases(sessionID);
	}
}
