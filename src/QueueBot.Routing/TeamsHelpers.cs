/*
 * Resolves the Teams channel account of an expert so the bot can address them under a given app
 * identity. Web sessions get an account built directly from the expert's own fields. Otherwise the
 * expert's cache of accounts keyed by app ID is checked first, then the team bound to the queue is
 * asked for the member by login name, and finally the whole member list is scanned by UPN. A match
 * from either lookup is stored in that cache so later calls skip the network, while failures are
 * logged and give null.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using log4net;
using Microsoft.Bot.Connector;
using Microsoft.Bot.Connector.Authentication;
using Microsoft.Bot.Schema;
using Microsoft.Bot.Schema.Teams;
using Polly;
using QueueBot.Interfaces;
using QueueBot.Teams;

namespace QueueBot.Routing
{
    public static class TeamsHelpers
    {
        private static readonly ILog Log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        public static async Task<TeamsChannelAccount> GetAgentChannelAccount(
            IExpert expert,
            MicrosoftAppCredentials aliasCredentials,
            QueueRoutingSettings routingSettings,
            bool isWeb)
        {
            if (isWeb)
            {
                return new TeamsChannelAccount(expert.Uri, expert.ExpertDN, expert.FirstName, expert.LastName, expert.Email, expert.LoginName);
            }

            if (expert.TeamAccounts.TryGetValue(aliasCredentials.MicrosoftAppId, out TeamsChannelAccount existing))
            {
                // we've done this expensive lookup before, use the cache.
                Log.Debug($"Returning cached account for {aliasCredentials.MicrosoftAppId}, user {expert.LoginName} = {existing.Id}");
                return existing;
            }

            var serviceUrl = routingSettings.DefaultServiceUrl;

            // Marks the service URL as trusted with no expiry so the connector client will attach
            // the alias credentials to its calls there.
            AppCredentials.TrustServiceUrl(serviceUrl, DateTime.MaxValue);
            using (var scopedConnectorClient = new ConnectorClient(new Uri(serviceUrl), aliasCredentials))
            {
                var sb = new StringBuilder($"Searching team for agent with UPN {expert.LoginName}\r\n");
                try
                {
                    // Only HttpRequestException is retried, up to three more attempts 100 ms
                    // apart, and the policy wraps only the member-list call below, not the direct
                    // member lookup.
                    var retryPolicy = Policy
                        .Handle<HttpRequestException>()
                        .WaitAndRetryAsync(retryCount: 3, retry => TimeSpan.FromMilliseconds(100),
                            (ex, duration, retryCount, context) =>
                            {
                                Log.Warn($"{nameof(TeamsHelpers)}.{nameof(GetAgentChannelAccount)}() failed on retry {retryCount} with error {ex.Message}", ex);
                            });

                    if (routingSettings.TeamsChannel == null)
                    {
                        Log.Error("Queue does not have a Teams Channel to which it is bound");
                        // This early return still passes through the finally block, so the search
                        // trace is logged.
                        return null;
                    }
                    var teamPrimaryChannelTeamsId = await routingSettings.TeamsChannel.TeamPrimaryChannelTeamsId();

                    TeamsChannelAccount found = null;
                    // Errors from the direct lookup are logged and swallowed so the slower
                    // member-list scan still runs as a fallback.
                    try
                    {
                        found = await scopedConnectorClient.GetTeamMemberAsync(expert.LoginName, teamPrimaryChannelTeamsId);
                    }
                    catch (Exception ex)
                    {
                        Log.Error($"Exception in {ex.TargetSite.Name}: {ex.Message}", ex);
                    }

                    if (found != null)
                    {
                        expert.TeamAccounts[aliasCredentials.MicrosoftAppId] = found;
                        sb.AppendLine($"Found {expert.LoginName} in  team {teamPrimaryChannelTeamsId}");
                        return found;
                    }
                        
                    var members = await retryPolicy.ExecuteAsync(() => scopedConnectorClient.Conversations.GetConversationMembersAsync(teamPrimaryChannelTeamsId));


                    sb.AppendLine($"Found {members.Count} members of team {teamPrimaryChannelTeamsId}");

                    // The loop does not stop at the first match, so if several members share the
                    // UPN, the last one is cached and returned.
                    foreach (var member in members)
                    {
                        var account = member.AsTeamsChannelAccount();
                        sb.AppendLine($"\t {member.Name} upn: {account.UserPrincipalName}");
                        if (string.Equals(account.UserPrincipalName, expert.LoginName, StringComparison.OrdinalIgnoreCase))
                        {
                            expert.TeamAccounts[aliasCredentials.MicrosoftAppId] = account;
                            found = account;
                        }

                    }

                    if (found != null)
                    {
                        sb.AppendLine($"{expert.LoginName} found");
                        return found;
                    }

                    sb.AppendLine($"{expert.LoginName} not found");
                }
                catch (Exception ex)
                {
                    // Any other failure, including a member-list call that still fails after its
                    // retries, ends here and falls through to the null return.
                    Log.Error($"Exception in {ex.TargetSite.Name}", ex);
                }
                finally
                {
                    // Runs on every path, including the returns inside the try, so the collected
                    // trace of the search is always written at debug level.
                    Log.Debug(sb.ToString());
                }
            }
            // Reached when no member matched the login name or an exception was caught; nothing is
            // cached in that case.
            return null;
        }
    }
}
