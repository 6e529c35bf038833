using System.Threading;
using System.Threading.Tasks;
using Microsoft.Bot.Connector;
using Microsoft.Bot.Schema.Teams;
using Newtonsoft.Json.Linq;

namespace QueueBot.Teams
{
    /// <summary>
    /// Teams roster lookups built on the Bot Framework connector client.
    /// </summary>
    public static class MyTeamInfo
    {
        /// <summary>
        /// Gets the member of a Microsoft Teams conversation.
        /// This is only valid within the scope of an Microsoft Teams Team conversation.
        /// </summary>
        /// <param name="client">The connector client.</param>
        /// <param name="userId">The id of the user to retrieve the roster.</param>
        /// <param name="teamId">The id of the team to retrieve the roster.</param>
        /// <param name="cancellationToken">A <see cref="CancellationToken"/> representing the asynchronous operation.</param>
        /// <returns>The <see cref="TeamsChannelAccount"/> representation of the user roster.</returns>
        public static Task<TeamsChannelAccount> GetTeamMemberAsync(
            this ConnectorClient client,
            string userId,
            string teamId = null,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            // The team id is used as the conversation id. It defaults to null, and a missing value
            // throws InvalidOperationException rather than ArgumentNullException.
            var conversationId = teamId ?? throw new System.InvalidOperationException("This method is only valid within the scope of MS Teams Team.");
            return GetMemberAsync(client, userId, conversationId, cancellationToken);
        }

        /// <summary>
        /// Gets the member of a Microsoft Teams conversation.
        /// This is only valid within the scope of an Microsoft Teams Team conversation.
        /// </summary>
        /// <param name="connectorClient">The connector client.</param>
        /// <param name="userId">The id of the user to retrieve the roster.</param>
        /// <param name="conversationId">The id of the conversation to retrieve the roster.</param>
        /// <param name="cancellationToken">A <see cref="CancellationToken"/> representing the asynchronous operation.</param>
        /// <returns>The <see cref="TeamsChannelAccount"/> representation of the user roster.</returns>
        private static async Task<TeamsChannelAccount> GetMemberAsync(
    this IConnectorClient connectorClient,
    string userId,
    string conversationId,
    CancellationToken cancellationToken)
        {
            if (conversationId == null)
            {
                throw new System.InvalidOperationException("The GetMembers operation needs a valid conversation Id.");
            }

            // Only null is rejected. An empty user id goes on to the service call.
            if (userId == null)
            {
                throw new System.InvalidOperationException("The GetMembers operation needs a valid user Id.");
            }            

            // The returned member is serialized to JSON and read back as TeamsChannelAccount, so
            // Teams fields carried in its extra properties become typed members.
            // ConfigureAwait(false) avoids resuming on the caller's context.
            return JObject.FromObject(await connectorClient.Conversations.GetConversationMemberAsync(userId, conversationId, cancellationToken).ConfigureAwait(false)).ToObject<TeamsChannelAccount>();
        }

    }
}
