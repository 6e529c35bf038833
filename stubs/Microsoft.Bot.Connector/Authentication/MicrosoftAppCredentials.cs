// Stand-in for the Microsoft.Bot.Connector package (not served here): only the members Chime calls.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Microsoft.Bot.Connector.Authentication
{
    /// <summary>A bot's app id and password, exchanged for a token by the OAuth client-credentials grant.</summary>
    public class MicrosoftAppCredentials : AppCredentials
    {
        private const string Scope = "https://api.botframework.com/.default";

        private static readonly ConcurrentDictionary<string, Tuple<string, DateTime>> Tokens = new ConcurrentDictionary<string, Tuple<string, DateTime>>();

        public MicrosoftAppCredentials(string appId, string password)
        {
            MicrosoftAppId = appId;
            MicrosoftAppPassword = password;
        }

        /// <summary>Token endpoint of the bot's tenant; settable so that a local stand-in can be used.</summary>
        public static string OAuthEndpoint { get; set; } = "https://login.microsoftonline.com/botframework.com/oauth2/v2.0/token";

        public string MicrosoftAppPassword { get; set; }

        public override async Task<string> GetTokenAsync(bool forceRefresh = false)
        {
            var key = OAuthEndpoint + "|" + MicrosoftAppId;
            if (!forceRefresh && Tokens.TryGetValue(key, out var cached) && cached.Item2 > DateTime.UtcNow)
            {
                return cached.Item1;
            }

            var form = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["grant_type"] = "client_credentials",
                ["client_id"] = MicrosoftAppId,
                ["client_secret"] = MicrosoftAppPassword,
                ["scope"] = Scope
            });
            using (var response = await ConnectorClient.Http.PostAsync(OAuthEndpoint, form).ConfigureAwait(false))
            {
                var content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    throw new HttpRequestException($"Token request for app {MicrosoftAppId} failed: {(int)response.StatusCode} {response.ReasonPhrase} {content}");
                }

                var json = JObject.Parse(content);
                var token = (string)json["access_token"];
                var expiresIn = (double?)json["expires_in"] ?? 3600;
                Tokens[key] = Tuple.Create(token, DateTime.UtcNow.AddSeconds(expiresIn * 0.9));
                return token;
            }
        }
    }
}
