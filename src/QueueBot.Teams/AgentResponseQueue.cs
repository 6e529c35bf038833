/*
 * Keeps one process-wide list of agents' answers to chat prompts, each tagged with the prompt
 * conversation's chat ID. EnqueueResponse turns a channel message into an answer by reading a
 * session ID and matching the sender to an agent of the queue. AddResponse then stores the answer
 * and raises ResponseReceived. Readers take copies with GetResponsesFor and discard answers with
 * RemoveResponse or ClearResponses. Every access to the list locks on the list itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Chime.Settings;
using log4net;
using Newtonsoft.Json.Linq;
using QueueBot.Interfaces;
using QueueBot.Routing;

namespace QueueBot.Teams
{
    /// <summary>
    /// Agents' answers to the chat prompts posted in the queue's Teams channel (or picks from the web UI),
    /// kept per prompt until the chat is connected; each new answer is raised as ResponseReceived.
    /// </summary>
    public class AgentResponseQueue
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Lazy&lt;T&gt; in its default mode creates the single instance once, on first access,
        /// even when threads race for it.
        /// </summary>
        private static readonly Lazy<AgentResponseQueue> Lazy = new Lazy<AgentResponseQueue>(() => new AgentResponseQueue());
        public static AgentResponseQueue Instance => Lazy.Value;

        private readonly List<AgentResponseInfo> _responses = new List<AgentResponseInfo>();

        private AgentResponseQueue()
        {
        }

        public event EventHandler<AgentResponseInfo> ResponseReceived;

        public void AddResponse(AgentResponseInfo response)
        {
            lock (_responses)
            {
                _responses.Add(response);
            }

            // Raised after the lock is released, so handlers run without holding it. A handler
            // that throws passes the exception to the caller, and the answer stays stored.
            ResponseReceived?.Invoke(this, response);
        }

        public void RemoveResponse(AgentResponseInfo response)
        {
            lock (_responses)
            {
                _responses.Remove(response);
            }
        }

        public void ClearResponses(ChatID promptChatId)
        {
            lock (_responses)
            {
                // Removes every answer to that prompt; if none match, nothing is removed.
                _responses.RemoveAll(r => r.PromptChatId == promptChatId);
            }
        }

        public IEnumerable<AgentResponseInfo> GetResponsesFor(ChatID promptChatId)
        {
            lock (_responses)
            {
                // ToList copies the matches inside the lock, so callers can enumerate the result
                // while the list keeps changing.
                return _responses.Where(r => r.PromptChatId == promptChatId).ToList();
            }
        }

        /// <summary>
        /// An agent answered a prompt in the Teams channel: the message names the session ("/pick 12" or a card's SessionId).
        /// </summary>
        public async Task EnqueueResponse(CustomConnector connector, IExpertList expertList, BotChatMessage msg)
        {
            if (msg == null)
            {
                return;
            }

            var sessionId = -1;
            // The pattern may appear anywhere in the text: "please /pick 12" yields 12.
            var match = Regex.Match(msg.Text ?? string.Empty, @"/pick (\d+)");
            if (match.Success)
            {
                sessionId = int.Parse(match.Groups[1].Value);
            }
            else if (msg.Value != null && int.TryParse(JToken.FromObject(msg.Value)["SessionId"]?.ToString(), out var fromCard))
            {
                sessionId = fromCard;
            }

            // Neither source gave a positive ID, so the message is ignored.
            if (sessionId <= 0)
            {
                Log.Debug($"Channel message from {msg.From} is not an answer to a chat prompt");
                return;
            }

            var conversationId = msg.Activity.Conversation.Id;
            // The conversation's member list is fetched to find the sender's user principal name,
            // which the activity itself does not give.
            var member = (await connector.GetConversationMembersAsync(conversationId)).AsTeamsChannelAccounts()
                .FirstOrDefault(m => m.Id == msg.From.ID);
            // Agents are matched first by login name, then by "sip:" plus the principal name. A
            // sender missing from the member list matches no agent.
            var expert = member == null ? null : expertList.GetByLoginName(member.UserPrincipalName) ?? expertList["sip:" + member.UserPrincipalName];
            if (expert == null)
            {
                Log.Warn($"{msg.From} answered the prompt for session {sessionId} but is not an agent of the queue");
                return;
            }

            // The answer is tied to this channel conversation as its prompt, along with the
            // tenant, service URL and web-only flag needed to reach the agent later.
            AddResponse(new AgentResponseInfo(expert, member, new ChatID(conversationId), ChimeSettings.Directory.AzureAD.AzureADTenantID, connector.ServiceUrl.ToString(), connector.WebOnly)
            {
                SessionId = sessionId,
            });
        }
    }
}
