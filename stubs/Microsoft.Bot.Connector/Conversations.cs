// Stand-in for the Microsoft.Bot.Connector package (not served here): only the members Chime calls.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Bot.Schema;

namespace Microsoft.Bot.Connector
{
    /// <summary>The /v3/conversations operations of the Bot Connector API.</summary>
    public class Conversations
    {
        private readonly ConnectorClient _client;

        internal Conversations(ConnectorClient client)
        {
            _client = client;
        }

        public Task<ConversationResourceResponse> CreateConversationAsync(ConversationParameters parameters, CancellationToken cancellationToken = default(CancellationToken))
        {
            return _client.SendAsync<ConversationResourceResponse>(HttpMethod.Post, "v3/conversations", parameters, cancellationToken);
        }

        public Task<ResourceResponse> SendToConversationAsync(Activity activity, CancellationToken cancellationToken = default(CancellationToken))
        {
            return _client.SendAsync<ResourceResponse>(HttpMethod.Post, $"v3/conversations/{Escape(activity.Conversation?.Id)}/activities", activity, cancellationToken);
        }

        public Task<IList<ChannelAccount>> GetConversationMembersAsync(string conversationId, CancellationToken cancellationToken = default(CancellationToken))
        {
            return _client.SendAsync<IList<ChannelAccount>>(HttpMethod.Get, $"v3/conversations/{Escape(conversationId)}/members", null, cancellationToken);
        }

        public Task<ChannelAccount> GetConversationMemberAsync(string userId, string conversationId, CancellationToken cancellationToken = default(CancellationToken))
        {
            return _client.SendAsync<ChannelAccount>(HttpMethod.Get, $"v3/conversations/{Escape(conversationId)}/members/{Escape(userId)}", null, cancellationToken);
        }

        private static string Escape(string id)
        {
            if (string.IsNullOrEmpty(id))
            {
                throw new ArgumentNullException(nameof(id), "Conversation or member id is missing");
            }

            return Uri.EscapeDataString(id);
        }
    }
}
