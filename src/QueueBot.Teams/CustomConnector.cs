/*
 * Wraps a Bot Framework ConnectorClient so that outgoing activities and conversation calls are
 * logged, recorded in ConversationSink and retried on transient failures. Sends record the
 * activity first and then return a locally built response or call the connector. Web-only
 * instances and the "ChimeHttp" channel never reach the connector for sends. Message sends are
 * preceded by a one-shot typing activity whose failure is ignored. The connector is created in the
 * constructor and released by Dispose, so the instance cannot be used after disposal.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Reflection;
using AdaptiveCards;
using log4net;
using Microsoft.Bot.Connector;
using Microsoft.Bot.Connector.Authentication;
using Microsoft.Bot.Schema;
using Microsoft.Bot.Schema.Teams;
using Newtonsoft.Json;
using Polly;
using Polly.Wrap;
using Chime.Utils;
using QueueBot.Base;

namespace QueueBot.Teams
{
	public class CustomConnector : IDisposable
	{
		private readonly ConnectorClient _connector;
		private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
		private static readonly ILog BotLogger = LogManager.GetLogger("BotFrameworkLogger");

		public void Dispose()
		{
			_connector.Dispose();
		}

		/// <summary>
		/// isWeb becomes WebOnly, which makes sends and CreateConversationAsync return local
		/// responses without calling the connector.
		/// </summary>
		public CustomConnector(Uri serviceUrl, MicrosoftAppCredentials credentials, bool isWeb = false)
		{
			ServiceUrl = serviceUrl;
			Credentials = credentials;
			_connector = new ConnectorClient(serviceUrl, credentials);
			WebOnly = isWeb;
		}

		public Uri ServiceUrl { get; }
        
		public MicrosoftAppCredentials Credentials  { get; }
        
		public bool WebOnly { get; }

		/// <summary>
		/// A new policy pair is built on every call. The outer policy retries HttpRequestException
		/// three times with a fixed 500 ms wait. The inner policy retries HTTP 429 three times,
		/// waiting 2^retry seconds: 2, 4, then 8 s. A 429 that persists is tried four times and
		/// then passes through the outer policy untouched, because the outer policy only handles
		/// HttpRequestException.
		/// </summary>
		private static PolicyWrap HttpErrorRetry3Times(string methodName)
		{
			var retryPolicy = Policy
				.Handle<HttpRequestException>()
				.WaitAndRetryAsync(3, retry => TimeSpan.FromMilliseconds(500), (ex, duration, retryCount, context) =>
				{
					Log.Warn($"{nameof(CustomConnector)}.{methodName}() failed on retry {retryCount} with error {ex.Message}", ex);
				});
			var retryPolicy429 = Policy
				.Handle<ErrorResponseException>(ex => ex.Response.StatusCode == (HttpStatusCode) 429)
				.WaitAndRetryAsync(3, retry => TimeSpan.FromSeconds(Math.Pow(2, retry)), (ex, duration, retryCount, context) =>
				{
					Log.Warn($"{nameof(CustomConnector)}.{methodName}() failed on retry {retryCount} with error {ex.Message}", ex);
				});
			return Policy.WrapAsync(retryPolicy, retryPolicy429);
		}

		/// <summary>
		/// Used only for the BotLogger dumps, so logged JSON leaves out null fields.
		/// </summary>
		private static readonly JsonSerializerSettings SkipNullJsonSettings = new JsonSerializerSettings()
		{
			NullValueHandling = NullValueHandling.Ignore
		};
		
		//------------------------------------
		// Method: SendToConversationAsync
		//------------------------------------		
		public async Task<ResourceResponse> SendToConversationAsync(Activity activity)
		{
			// Runs before the channel check and outside the retry policy, so every activity is
			// recorded exactly once, including those this method never sends.
			ConversationSink.Instance.Enqueue(activity);

			// The returned response just echoes activity.Id, which is null if the caller never set
			// one.
			if (activity.ChannelId == "ChimeHttp" || WebOnly)
			{
				// skip sending it out ourselves, Chimes webserver will send it over websockets
				return new ResourceResponse(activity.Id);
			}

			if (activity.Type == "message")
			{
				// show a typing indicator
				try
				{
					// The typing send is outside the retry policy and gets a single attempt.
					var typingActivity = CreateTypingActivity(activity);
					BotLogger.Info("CustomConnector.SendToConversationAsync: Sending typing activity to Bot Framework\r\n" + JsonConvert.SerializeObject(typingActivity, Formatting.Indented, SkipNullJsonSettings));
					await _connector.Conversations.SendToConversationAsync((Activity)typingActivity);
				}
				catch (Exception)
				{
					// we shouldn't block sending the actual activity if we received an error, so swallow it
				}
			}
			// Only the real activity send is retried.
			return await HttpErrorRetry3Times(nameof(SendToConversationAsync)).ExecuteAsync(async () =>
			{
				try
				{
					BotLogger.Info($"CustomConnector.SendToConversationAsync: Sending activity to Bot Framework\r\n" + JsonConvert.SerializeObject(activity, Formatting.Indented, SkipNullJsonSettings));
					return await _connector.Conversations.SendToConversationAsync(activity);
				}
				catch (ErrorResponseException e)
				{
					// This one error is turned into a success that echoes activity.Id, so neither
					// the retry policy nor the caller sees a failure.
					if (e.Body?.Error?.Code == "BadArgument")
					{
						if (e.Body.Error?.Message == "Unknown attachment type")
						{
							Log.Warn($"Unable to send native attachment to {activity.Recipient.Id} - will fall back to card with download link\r\n" + JsonConvert.SerializeObject(activity.Attachments, Formatting.Indented), e);

							// don't throw back up to the caller - this will prevent an error from reaching users
							return new ResourceResponse(activity.Id);
						}
					}

					// Every other ErrorResponseException is logged and rethrown. A 429 rethrown
					// here is then retried by the inner policy, so this log can appear up to four
					// times for one send.
					Log.Error("Exception in SendToConversationAsync\r\n" +
					          $"Error sending message \r\n\tfrom: {activity.From.Name} ({activity.From.Id})\r\n\tto {activity.Recipient.Name} ({activity.Recipient.Id})\r\n" +
					          $"Code: {e.Body?.Error?.Code}: {e.Body?.Error?.Message}\r\n" +
					          string.Format("Underlying REST API request: {0} {1}\r\n", e.Request.Method, e.Request.RequestUri), e);

					if (e.Response != null)
					{
						Log.Error(JsonConvert.SerializeObject(e.Response, Formatting.Indented));
					}

					throw;
				}
			});
		}

		/// <summary>
		/// Copies the conversation, sender, recipient, service URL and channel from the source
		/// activity so the typing indicator is addressed like the message it precedes.
		/// </summary>
		static ITypingActivity CreateTypingActivity(Activity activity)
		{
			var typingActivity = Activity.CreateTypingActivity();
			typingActivity.Conversation = activity.Conversation;
			typingActivity.From = activity.From;
			typingActivity.Recipient = activity.Recipient;
			typingActivity.Timestamp = DateTimeOffset.UtcNow;
			typingActivity.ServiceUrl = activity.ServiceUrl;
			typingActivity.ChannelId = activity.ChannelId; // set the channel id on the typing activity so that it can be delivered to the right place
			return typingActivity;
		}

		//------------------------------------
		// Method: GetConversationMembersAsync
		//------------------------------------
		public async Task<IList<ChannelAccount>> GetConversationMembersAsync(string conversationId)
		{
			return await HttpErrorRetry3Times(nameof(GetConversationMembersAsync)).ExecuteAsync(async () =>
			{
				return await _connector.Conversations.GetConversationMembersAsync(conversationId);
			});
		}
		
		public async Task<TeamsChannelAccount> GetTeamMemberAsync(string teamId, string userUpn)
		{
			// Uses the same HTTP-error and 429 retry rules as the other calls.
			return await HttpErrorRetry3Times(nameof(GetTeamMemberAsync)).ExecuteAsync(async () =>
			{
				return await MyTeamInfo.GetTeamMemberAsync(_connector, userUpn, teamId);
			});
		}

		public async Task<ConversationResourceResponse> CreateConversationAsync(ConversationParameters parameters)
		{
			// In web-only mode nothing is created or enqueued, and the response id is a fresh
			// random GUID.
			if (WebOnly)
			{
				return new ConversationResourceResponse(null, null, Guid.NewGuid().ToString());
			}

			var retryPolicy = HttpErrorRetry3Times(nameof(CreateConversationAsync));
			BotLogger.Info("CustomConnector.CreateConversationAsync: Creating conversation\r\n" + JsonConvert.SerializeObject(parameters, Formatting.Indented, SkipNullJsonSettings));
			var response = await retryPolicy.ExecuteAsync(async () =>
			{
				return await _connector.Conversations.CreateConversationAsync(parameters);
			});

			// The sink only receives the activity after the conversation exists, because it needs
			// the new conversation id.
			if (parameters.Activity != null)
			{
				// This overwrites the Conversation on the caller's own parameters object with an
				// account that carries only the id.
				parameters.Activity.Conversation = new ConversationAccount(id: response.Id);
				ConversationSink.Instance.Enqueue(parameters.Activity);
			}

			return response;
		}

		public async Task<ConversationResourceResponse> CreateOrGetDirectConversation(ChannelAccount bot, ChannelAccount user, string tenantId)
		{
			// Only ids with the "29:" prefix go to the service. Any other id gets a new GUID each
			// call, so two calls for the same user return different ids. A null user.Id throws
			// here.
			if (user.Id.StartsWith("29:"))
			{
				// for Microsoft Teams, this is how you create or get an existing 1:1 chat
				var parameters = new ConversationParameters()
				{
					Members = new[] {user},
					Bot = bot,
					ChannelData = new TeamsChannelData()
					{
						Tenant = new TenantInfo(tenantId)
					}
				};
				var retryPolicy = HttpErrorRetry3Times(nameof(CreateOrGetDirectConversation));
				BotLogger.Info("CustomConnector.CreateOrGetDirectConversation: Creating direct conversation\r\n" + JsonConvert.SerializeObject(parameters, Formatting.Indented, SkipNullJsonSettings));
				return await retryPolicy.ExecuteAsync(async () =>
				{
					return await _connector.Conversations.CreateConversationAsync(parameters);
				});
			}
			else
			{
				return new ConversationResourceResponse(null, null, Guid.NewGuid().ToString());
			}
		}
	}
}
