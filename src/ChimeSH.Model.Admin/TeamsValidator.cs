/*
 * Validates Teams bot settings and returns a message string rather than throwing. It first checks
 * that the bot id is a GUID and that a password was given. It then gets a Bot Framework token and,
 * when a Direct Line secret is set, starts a conversation. Finally it posts this server's messages
 * URL to the configured validation endpoint, and only full success returns "Success".
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Chime.Settings;
using log4net;

namespace ChimeSH.Model.Admin
{
    internal class TeamsValidator : IDispatcherValidator
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private const string BotFrameworkBaseUri = "https://smba.trafficmanager.net/amer/";
        private ValidateDispatcherModel Model { get; }

        public TeamsValidator(ValidateDispatcherModel model)
        {
            this.Model = model;
        }

        public async Task<string> Validate()
        {
            // Model.sip carries the bot id for Teams, and validation stops at the first failing
            // step.
            if (!Guid.TryParse(Model.sip, out _))
            {
	            Log.Error("Bot id is not a GUID: " + Model.sip);
	            return "Bot id is not a GUID: " + Model.sip;
            }

            if (string.IsNullOrEmpty(Model.password))
            {
	            return "You must provide the Bot password";
            }
            
            try
            {
                // Trusts the base URI with no expiry before any credentials are used.
                Microsoft.Bot.Connector.Authentication.AppCredentials.TrustServiceUrl(BotFrameworkBaseUri, DateTime.MaxValue);
                var messageTokenCredentials =
	                new Microsoft.Bot.Connector.Authentication.MicrosoftAppCredentials(Model.sip, Model.password);
                // Passing true forces a fresh token request, so wrong credentials fail here
                // instead of being hidden by a cached token.
                await messageTokenCredentials.GetTokenAsync(true);
                if (!string.IsNullOrEmpty(Model.DirectLineSecret))
                {
	                var directLine = new Microsoft.Bot.Connector.DirectLine.DirectLineClient(Model.DirectLineSecret);
	                var conv = await directLine.Conversations.StartConversationAsync();
                    
                    // A null conversation is reported as a bad secret through the general catch
                    // below, which returns the exception message.
                    if (conv == null)
                    {
	                    throw new InvalidOperationException("Incorrect DirectLine webchat secret");
                    }
                }
            }
            catch (HttpRequestException ex)
            {
	            // Uses the inner exception message when there is one, otherwise the outer message.
	            string failMessage = "Exception connecting to Bot Framework Direct-Line API: " +
	                                 (ex.InnerException?.Message ?? ex.Message);

	            if (ex.InnerException is WebException webException)
	            {
		            // When the server sent a response, the log gets its URI, every header and, if
		            // ContentLength is positive, the body. The caller still receives only
		            // failMessage.
		            if (webException.Response != null)
		            {
			            var headerSb = new StringBuilder();
			            foreach (string headerKey in webException.Response.Headers.AllKeys)
			            {
				            headerSb.AppendLine($"{headerKey}: {webException.Response.Headers[headerKey]}");
			            }

			            string errorContent = string.Empty;
			            var stream = webException.Response.GetResponseStream();
			            if (webException.Response.ContentLength > 0 && stream != null)
			            {
				            using (var streamReader = new StreamReader(stream))
				            {
					            errorContent = streamReader.ReadToEnd();
				            }
			            }

			            Log.Error(failMessage + "\r\n" +
			                      $"Response from {webException.Response.ResponseUri}\r\n" +
			                      $"{headerSb}" + errorContent, ex);
		            }
		            else
		            {
			            Log.Error(failMessage, ex);
		            }
	            }
	            else
	            {
		            Log.Error(failMessage, ex);
	            }

	            return failMessage;
            }
            catch (Exception ex)
            {
	            Log.Error($"Exception in {ex.TargetSite.Name}", ex);
	            return ex.Message;
            }

            // Reached only after the credential and Direct Line steps have succeeded.
            using (var client = new HttpClient())
            {
                // The configured key goes in the x-functions-key header to authenticate against
                // the validation endpoint.
                client.DefaultRequestHeaders.Add("x-functions-key", ChimeSettings.WebServer.BotValidationKey);

                var content = new StringContent(
                    Newtonsoft.Json.JsonConvert.SerializeObject(new
             {
                        messagesUrl = $"https://{ChimeSettings.WebServer.GetFQDN()}/Chime/bot/api/messages"
                    }),
                    Encoding.UTF8, "application/json");

                // Result blocks inside this async method instead of awaiting the post.
                var response = client.PostAsync(ChimeSettings.WebServer.BotValidationUrl, content).Result;
                if (!response.IsSuccessStatusCode)
                {
                    var responseContent = response.Content.ReadAsStringAsync().Result;
                    Log.Warn($"Request to {ChimeSettings.WebServer.BotValidationUrl}: " +
                             $"{response.StatusCode} {response.ReasonPhrase}: {responseContent}");
                    // A 401 gets a fixed key message. Any other failure returns the response body,
                    // or the status code and reason phrase when the body is empty.
                    if (response.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        Log.Error("Invalid Key for Examplesoft Bot Validation API");
                        return "Invalid Key for Examplesoft Bot Validation API";
                    }

                    return !string.IsNullOrEmpty(responseContent) ? responseContent : $"{response.StatusCode} {response.ReasonPhrase}";
                }

                Log.Info($"Request to {ChimeSettings.WebServer.BotValidationUrl}: Successful");
            }

            return "Success";
        }
    }
}
