/*
 * Decides whether an incoming bot request carries a valid bearer JWT. The header must have exactly
 * two space-separated parts with the scheme Bearer. The token is checked against OpenID metadata
 * fetched from the configured URL: issuer, signing keys, lifetime and an audience drawn from the
 * queue credentials' BotIds. If the signing key lists endorsements, the activity's ChannelId must
 * be among them. The token's serviceUrl claim must equal the activity's ServiceUrl. Every
 * rejection is logged and returns false, and exceptions thrown during validation also end in
 * false.
 */
using log4net;
using Microsoft.IdentityModel.Protocols;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using Microsoft.IdentityModel.Tokens;
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.Bot.Schema;
using Microsoft.IdentityModel.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ChimeSH.Modules
{
    internal static class ChimeBotAuthentication
    {
        private static readonly ILog Log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        private static readonly string BotConnectorMetaDataUrl = Chime.Settings.ChimeSettings.WebServer.BotOpenIdMetadataUrl;

        /// <summary>
        /// A single static manager is shared by all calls, and the Microsoft.IdentityModel
        /// ConfigurationManager caches the retrieved metadata, so requests do not each fetch it.
        /// </summary>
        private static readonly ConfigurationManager<OpenIdConnectConfiguration> ConfigurationManager = new ConfigurationManager<OpenIdConnectConfiguration>(BotConnectorMetaDataUrl, new OpenIdConnectConfigurationRetriever());

        public static async Task<bool> IsValidRequest(string authHeader, Activity activity)
        {
            if(string.IsNullOrEmpty(authHeader))
            {
                Log.Error("Authorization Header is empty");
                return false;
            }
            if (activity == null)
            {
                Log.Error("No Activity object passed");
                return false;
            }
            // Splitting on single spaces gives "Bearer abc" two parts. A doubled space, or a token
            // with no scheme, gives a different count and is rejected.
            string[] authHeaderParts = authHeader.Split(' ');
            if (authHeaderParts.Length != 2)
            {
                Log.Error("Invalid authorization header");
                return false;
            }

            // The comparison ignores case, so "bearer" is also accepted.
            if (!string.Equals("Bearer", authHeaderParts[0], StringComparison.OrdinalIgnoreCase))
            {
                Log.Error("Authorization header is not of type Bearer");
                return false;
            }

            string keyId = null;
            try
            {
                var botConnectorMetaDataConfiguration = await GetConfiguration();

                IdentityModelEventSource.ShowPII = true;

                // Audiences come from every queue credential's BotId, so a token for any
                // configured bot passes. With five minutes of skew, a token that expired four
                // minutes ago is still accepted.
                var tvp = new TokenValidationParameters()
                {
                    ValidIssuer = botConnectorMetaDataConfiguration.Issuer,
                    ValidAudiences = BotMessagingModule.GetQueueCredentials().Select(s => s.BotId),

                    ValidateLifetime = true,
                    ClockSkew = TimeSpan.FromMinutes(5),

                    IssuerSigningKeys = botConnectorMetaDataConfiguration.SigningKeys,
                    ValidateIssuerSigningKey = true
                };

                SecurityToken token;
                JwtSecurityTokenHandler tokenHandler = new JwtSecurityTokenHandler();

                ClaimsPrincipal claimsPrincipal;
                try
                {
                    // ValidateToken throws when any check in tvp fails, such as signature, issuer,
                    // audience or lifetime, and the catch turns that into false.
                    claimsPrincipal = tokenHandler.ValidateToken(authHeaderParts[1], tvp, out token);
                }
                catch (Exception e)
                {
                    Log.Error($"Exception in {e.TargetSite.Name}", e);
                    return false;
                }

                // The header's kid selects which metadata key signed the token, and it is null if
                // the header has none.
                keyId = (token as JwtSecurityToken)?.Header?["kid"]?.ToString();

                JsonWebKey key = botConnectorMetaDataConfiguration.JsonWebKeySet.Keys.FirstOrDefault(k => k.KeyId == keyId);
                if (key != null && key.AdditionalData != null && key.AdditionalData.ContainsKey("endorsements"))
                {
                    // Endorsements are untyped extra data, so they are enumerated and stringified.
                    // For example, ["msteams","webchat"] with ChannelId "msteams" passes, while
                    // "skype" fails. Data that is not enumerable yields null and is rejected.
                    List<string> endorsements = (key.AdditionalData["endorsements"] as System.Collections.IEnumerable)?.Cast<object>().Select(e => e.ToString()).ToList();
                    if (endorsements == null || !endorsements.Contains(activity.ChannelId))
                    {
                        Log.Error($"Could not find endorsement for activity's channelId ({activity.ChannelId}) in endorsements for key {keyId}\r\n\tendorsements: [{endorsements?.Aggregate(string.Empty, (s, s1) => s + s1 + ", ")}]");
                        return false;
                    }
                }
                else
                {
                    Log.Warn($"Could not find key or endorsements for keyId: {keyId}\r\n{(key == null ? "" : JsonConvert.SerializeObject(key, Formatting.Indented))}");
                }


                // The claim type is matched without regard to case.
                Claim serviceUrlClaim = claimsPrincipal?.Claims?.FirstOrDefault(c => string.Equals(c.Type, "serviceUrl", StringComparison.OrdinalIgnoreCase));
                if (serviceUrlClaim == null)
                {
                    Log.Error("No serviceUrl claim present");
                    return false;
                }

                // The value comparison is ordinal and case-sensitive, so a difference such as a
                // trailing slash fails.
                if (serviceUrlClaim.Value != activity.ServiceUrl)
                {
                    Log.Error($"serviceUrl claim from token ({serviceUrlClaim.Value}) does not match serviceUrl from activity ({activity.ServiceUrl})");
                    return false;
                }

                return true;
            }
            catch (Exception e)
            {
                // This outer catch covers metadata retrieval and every other step outside the
                // inner ValidateToken catch.
                Log.Error($"Exception in {e.TargetSite.Name}", e);
            }

            return false;
        }

        public static async Task<OpenIdConnectConfiguration> GetConfiguration()
        {
            return await ConfigurationManager.GetConfigurationAsync(System.Threading.CancellationToken.None);
        }
    }
}
