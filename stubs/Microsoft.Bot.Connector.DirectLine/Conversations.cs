// Stand-in for the Microsoft.Bot.Connector.DirectLine package (not served here): only the members Chime calls.
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.Bot.Connector.DirectLine
{
    /// <summary>The /v3/directline/conversations operations.</summary>
    public class Conversations
    {
        private readonly DirectLineClient _client;

        internal Conversations(DirectLineClient client)
        {
            _client = client;
        }

        public Conversation StartConversation()
        {
            return StartConversationAsync().GetAwaiter().GetResult();
        }

        public Task<Conversation> StartConversationAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            return _client.SendAsync<Conversation>(HttpMethod.Post, "v3/directline/conversations", null, cancellationToken);
        }

        public Task<Conversation> ReconnectToConversationAsync(string conversationId, string watermark = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            var query = watermark == null ? string.Empty : "?watermark=" + Uri.EscapeDataString(watermark);
            return _client.SendAsync<Conversation>(HttpMethod.Get, $"v3/directline/conversations/{Uri.EscapeDataString(conversationId)}{query}", null, cancellationToken);
        }

        public Task<ResourceResponse> PostActivityAsync(string conversationId, Activity activity, CancellationToken cancellationToken = default(CancellationToken))
        {
            // A null conversationId throws ArgumentNullException here, and a null activity is
            // posted with no body; the real client checks both and throws ValidationException.
            return _client.SendAsync<ResourceResponse>(HttpMethod.Post, $"v3/directline/conversations/{Uri.EscapeDataString(conversationId)}/activities", activity, cancellationToken);
        }
    }
}
