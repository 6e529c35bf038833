using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using AdaptiveCards;
using Chime.Enums;
using DataLayer;
using DataLayer.DTOs;
using DataLayer.DTOs.Queue;
using DataLayer.Eventing;
using log4net;
using Microsoft.Bot.Schema;
using Newtonsoft.Json;
using QueueBot.Base;
using Chime.Settings;
using QueueBot.Interfaces;

namespace QueueBot.Teams
{
    public partial class TeamsInboundConnection
    {
        private const string FailedMsgDeliveryMessage = "Unable to deliver last message, please try again";

        public const string AgentTemplateContainerId = "chime_agent_msg";

        public const string SeekerTemplateContainerId = "chime_seeker_msg";

        /// <summary>
        /// Event handlers are async void, so every exception must be caught here; nothing can
        /// propagate to the raiser. Recognised seeker commands are handled and never forwarded to
        /// agents or the journal.
        /// </summary>
        private async void SeekerMessageReceived(object sender, BotChatMessage msg)
        {
            try
            {
                var cmd = SeekerCommands.Parse(msg.Text, this.Session.State);
                if (cmd != null)
                {
                    await cmd.Handle(this);
                    return;
                }

                var senderUri = msg.From.ID;
                // For Teams seekers the bot sender ID is replaced by the seeker's SIP URI, so
                // journal entries carry the same identity as other seeker records. Web seekers
                // keep msg.From.ID.
                if (!this.Seeker.IsWebSeeker && senderUri == this.SeekerSession.Sender.ID) // teams channel and chat didn't come from anonymous
                {
                    senderUri = this.Seeker.SipUri;
                }

                if (senderUri == null)
                {
                    throw new ArgumentNullException(nameof(senderUri));
                }

                // The journal entry uses markdown-escaped text, while the card entries below use
                // the raw text. Attachments are copied into a new list.
                var args = new MessageReceivedEventArgs(MessageWrapper.MarkdownEscape(msg.Text), senderUri, MessageSenderType.Seeker, this.Queue.ID, this.Session.SessionID, msg.TimestampUtc, msg.Value)
                {
                    Attachments = new List<Attachment>(msg.Attachments),
                };
                base.SeekerMessageReceived(args);

                var cardArgs = new MessageReceivedEventArgs(msg.Text, senderUri, MessageSenderType.Seeker, this.Queue.ID, this.Session.SessionID, msg.TimestampUtc, msg.Value);
                var attachments = await this.AttachmentHandler.HandleAttachments(msg, msg.Attachments, this.SeekerSession.BotCredentials);

                // if there is an adaptive card attachment, convert the attachment to a JSON string for the journal
                foreach (var ca in attachments.Where(attachment => attachment.ContentType == "application/vnd.microsoft.card.adaptive"))
                {
                    // Content may already be an AdaptiveCard object. Otherwise it is parsed from
                    // its string form, and each card becomes its own journal entry with the card
                    // JSON as the message.
                    var card = ca.Content as AdaptiveCard ?? AdaptiveCard.FromJson(ca.Content.ToString()).Card;
                    cardArgs.Message = card.ToJson();
                    base.SeekerMessageReceived(cardArgs);
                }

                var vars = new SystemVariables2(this.Session, this.Seeker.SeekerDN);
                
                // SendToAgents yields one bool per agent, with skipped agents counting as true.
                // Any single failure sends one failure notice to the seeker, not one per agent.
                if ((await this.SendToAgents(msg.Text, new ChimeAttachmentData(attachments), vars)).Any(r => !r))
                {
                    await this.SeekerSession.SendMessageToUser(FailedMsgDeliveryMessage, chimeContext: new ChimeContextData(this.Session, this.Seeker.InternalSipUri));
                }
            }
            catch (Exception e)
            {
                Log.Error($"Session {this.Session.SessionID}: Exception in " + e.TargetSite.Name, e);
            }
        }

        private async void AgentMessageReceived(object sender, BotChatMessage msg)
        {
            try
            {
                var agentSession = sender as AgentBotSession;
                if (agentSession == null)
                {
                    throw new ArgumentNullException(nameof(sender), "parameter sender is of type " + sender?.GetType().Name);
                }

                var agentUri = this.AgentSessions.FirstOrDefault(kv => kv.Value == agentSession).Key;

                var cmd = AgentCommands.Parse(msg.Text);
                if (cmd != null)
                {
                    try
                    {
                        await cmd.Handle(this, agentUri, agentSession);
                    }
                    catch (Exception ex)
                    {
                        Log.Error($"AgentMessageReceived - Exception in {ex.TargetSite.Name}: {ex.Message}", ex);
                    }

                    return;
                }

                var agentSip = agentUri.ToString();
                // The pattern is unanchored, so it matches "/pick N" anywhere in the text. Such
                // messages are only logged and never relayed once the chat is connected.
                if (Regex.IsMatch(msg.Text, @"/pick (\d+)"))
                {
                    Log.Warn($"Session {this.Session.SessionID}: pick session command message received from {msg.From} after chat already connected - {JsonConvert.SerializeObject(msg.Activity, Formatting.Indented)}");
                    return;
                }

                var trimmedText = msg.Text.Trim();
                if (trimmedText.StartsWith("http://") || trimmedText.StartsWith("https://") || trimmedText.StartsWith("www."))
                {
                    if (Uri.IsWellFormedUriString(trimmedText, UriKind.RelativeOrAbsolute))
                    {
                        msg.Text = $"[{trimmedText}]({trimmedText})";
                    }
                }

                var args = new MessageReceivedEventArgs(msg.Text, agentSip, MessageSenderType.Agent, this.Queue.ID, this.Session.SessionID, msg.TimestampUtc, msg.Value);
                // Agent messages go through the same journal path as seeker messages, tagged as
                // MessageSenderType.Agent.
                base.SeekerMessageReceived(args);

                var attachments = await this.AttachmentHandler.HandleAttachments(msg, msg.Attachments, agentSession.BotCredentials);

                // if there is an adaptive card attachment, convert the attachment to a JSON string for the journal
                foreach (var ca in attachments.Where(attachment => attachment.ContentType == "application/vnd.microsoft.card.adaptive"))
                {
                    var card = ca.Content as AdaptiveCard ?? AdaptiveCard.FromJson(ca.Content.ToString()).Card;
                    // args is reused, so each card overwrites Message before being journaled
                    // again.
                    args.Message = card.ToJson();
                    base.SeekerMessageReceived(args);
                }

                ISysVarExpert expert = this.Session.SessionExperts.GetExpert((SipUri)agentSip);
                if (expert == null)
                {
                    expert = SysVarExpert.Create(agentSip, msg.From.Name);
                }

                var vars = new SystemVariables2(this.Session, expert);
                // MessageSender is rendered once here and used by both the seeker and agent
                // templates below.
                vars.MessageSender = this.Queue.QueueTextResourceTemplater.GenerateTextResource(TextResourceTypes.MessageSenderText, vars).Text;

                // A failed seeker delivery is reported only to the sending agent. The message
                // still goes on to the other agents.
                if (!await this.SendToSeeker(msg.Text, new ChimeAttachmentData(attachments), vars))
                {
                    await agentSession.SendMessageToUser(FailedMsgDeliveryMessage, chimeContext: new ChimeContextData(this.Session, agentSip));
                }

                // The sending agent is skipped so it doesn't receive its own message back.
                await this.SendToAgents(msg.Text, new ChimeAttachmentData(attachments), vars, new[] { agentSession });
            }
            catch (Exception e)
            {
                Log.Error($"Session {this.Session.SessionID}: Exception in " + e.TargetSite.Name, e);
            }
        }

        /// <summary>
        /// A null skipUsers skips nobody. Delivery results are ignored and true is always returned.
        /// </summary>
        public override async Task<bool> SendMessage(string msg, ChimeAttachmentData attachments, ChatID[] skipUsers)
        {
            var vars = new SystemVariables2(this.Session);
            await this.SendToSeeker(msg, attachments, vars);

            var skipSessions = this.AgentSessions.Values
                .Where(s => skipUsers?.Contains(s.ChatId) == true)
                .ToList();

            await this.SendToAgents(msg, attachments, vars, skipSessions);
            return true;
        }

        public override async Task<bool> SendMessageToAgents(string msg, ChimeAttachmentData attachments)
        {
            try
            {
                var vars = new SystemVariables2(this.Session);
                await this.SendToAgents(msg, attachments, vars, null);
                return true;
            }
            catch (Exception ex)
            {
                Log.Error($"Exception in {ex.TargetSite.Name}: {ex.Message}", ex);
                return false;
            }
        }

        /// <summary>
        /// Results come back in AgentSessions enumeration order, with true for skipped agents. When
        /// there are no attachments and no template, null attachment data is passed on.
        /// </summary>
        private async Task<bool[]> SendToAgents(string msg, ChimeAttachmentData attachments, ISystemVariables vars, IList<AgentBotSession> skipAgents = null)
        {
            var template = this.Queue.QueueTextResourceTemplater.GenerateTextResource(TextResourceTypes.AgentTemplateMessage, vars);
            var attachmentList = attachments?.Attachments.ToList() ?? new List<Attachment>();
            string agentText = msg;

            if (!template.IsBlank)
            {
                // With a template, the message travels inside the template's attachment in
                // attachmentList. The plain text is cleared so it isn't sent a second time.
                MessageWrapper.WrapMessageWithTemplate(agentText, template, attachmentList, AgentTemplateContainerId);
                agentText = null;
            }

            ChimeAttachmentData attachmentData;
            if (attachments != null)
            {
                // The caller's layout is kept whenever attachment data was supplied, even if the
                // list is empty.
                attachmentData = new ChimeAttachmentData(attachments.AttachmentLayout, attachmentList);
            }
            else
            {
                attachmentData = attachmentList.Any() ? new ChimeAttachmentData(attachmentList) : null;
            }
            return await Task.WhenAll(this.AgentSessions.Select(async kv => 
                    skipAgents?.Contains(kv.Value) == true || await kv.Value.SendMessageToUser(agentText, attachmentData, new ChimeContextData(this.Session, kv.Key.ToString()))
                ).ToList()
            );
        }

        private async Task<bool> SendToSeeker(string msg, ChimeAttachmentData attachments, ISystemVariables vars)
        {
            var template = this.Queue.QueueTextResourceTemplater.GenerateTextResource(TextResourceTypes.SeekerTemplateMessage, vars);
            var attachmentList = attachments?.Attachments.ToList() ?? new List<Attachment>();
            string seekerText = msg;

            if (!template.IsBlank)
            {
                MessageWrapper.WrapMessageWithTemplate(seekerText, template, attachmentList, TeamsInboundConnection.SeekerTemplateContainerId);
                seekerText = null;
            }

            ChimeAttachmentData attachmentData;
            if (attachments != null)
            {
                attachmentData = new ChimeAttachmentData(attachments.AttachmentLayout, attachmentList);
            }
            else
            {
                attachmentData = attachmentList.Any() ? new ChimeAttachmentData(attachmentList) : null;
            }

            return await this.SeekerSession.SendMessageToUser(seekerText, attachmentData, new ChimeContextData(this.Session, this.Seeker.InternalSipUri));
        }

        /// <summary>
        /// keepAlive leaves the seeker's bot session open and ends only the agent side.
        /// </summary>
        public override async Task Disconnect(bool keepAlive = false)
        {
            if (!keepAlive)
            {
                await this.SeekerSession.OnChatEnded(BotChatSessionEndedReason.SeekerRemoved);
            }

            // This iterates over a copy because RemoveAgent removes entries from AgentSessions. No
            // disconnect notice is sent to the seeker here.
            foreach (var kv in this.AgentSessions.ToList())
            {
                await this.RemoveAgent(kv.Key, kv.Value, false);
            }

            BotSessionCache.Instance.RemoveAllAgentsForSession(this.Session.SessionID);

            (this.Queue.QueueListener as TeamsQueueListener)?.ClearAliases(this.Session.SessionID);
        }

        public override async Task SendStateChange(SessionState currentState, SessionState previousState)
        {
            await this.SeekerSession.SendStateChangeEvent(currentState, previousState);
        }

        public async Task AddAgentSession(SipUri agentUri, AgentBotSession agentSession, ExpertResponse reason)
        {
            // Agents may only join while the session is Initialized or Connecting. Any other state
            // throws after logging.
            if (this.Session.State != SessionState.Initialized && this.Session.State != SessionState.Connecting)
            {
                Log.Error($"{nameof(AddAgentSession)} - Cannot add agent session for {agentUri} to chat session {this.Session.SessionID}");
                throw new InvalidOperationException($"Cannot add agent session for {agentUri} to chat session {this.Session.SessionID}");
            }

            agentSession.ChimeSessionId = this.Session.SessionID;
            agentSession.IsAgent = true;

            // AgentId stays unset when the URI is not in the queue's expert list.
            var expert = this.Session.IMQueue.ExpertList[agentUri.ToString()];
            if (expert != null)
            {
                agentSession.AgentId = expert.ID;
            }

            Log.Debug($"Session {this.Session.SessionID}: Assigning agent ({agentUri}) bot session {agentSession.ChatId}");

            // After this, messages from the agent's bot session arrive in AgentMessageReceived.
            // That handler finds the agent's URI by searching this map.
            agentSession.MessageReceived += this.AgentMessageReceived;
            this.AgentSessions[agentUri] = agentSession;

            this.OnExpertJoined(agentUri.ToString(), reason);

            var sysExpert = SysVarExpert.Create(agentUri.ToString(), agentSession.Sender.Name);

            // The joining agent's own chat is excluded from the connected notice.
            await this.Session.SendTextResourceToSeeker(TextResourceTypes.AgentConnectedText, new SystemVariables2(this.Session, sysExpert), new[] { agentSession.ChatId });
        }

        /// <summary>
        /// Order: notify, unsubscribe before ending the bot session so no further messages are
        /// handled, drop it from the map, release the alias, then record that the agent left.
        /// </summary>
        private async Task RemoveAgent(SipUri agentUri, AgentBotSession agentSession, bool sendMessage)
        {
            if (sendMessage)
            {
                var sysExpert = SysVarExpert.Create(agentUri.ToString(), agentSession.Sender.Name);
                var sysTextVariables = new SystemVariables2(this.Session, sysExpert);
                await this.Session.SendTextResourceToSeeker(TextResourceTypes.AgentDisconnectedText, sysTextVariables, new[] { agentSession.ChatId });
            }

            Log.Debug($"Session {this.Session.SessionID}: Removing agent ({agentUri}) bot session {agentSession.ChatId}");

            agentSession.MessageReceived -= this.AgentMessageReceived;
            await agentSession.OnChatEnded(BotChatSessionEndedReason.AgentRemoved);
            this.AgentSessions.Remove(agentUri);

            var listener = this.Queue.QueueListener as TeamsQueueListener;
            if (listener != null)
            {
                listener.ReleaseAlias(this.Session.SessionID, agentSession.AgentId);
            }

            // OnLeft must be the last thing called in the function to ensure the agent count is accurate when recorded
            // to the SessionExpert object.
            this.OnExpertLeft(agentUri.ToString());
        }

        public override Task Establish()
        {
            this.SeekerSession.MessageReceived += this.SeekerMessageReceived;

            try
            {
                // look for an initial message from the creator of the bot session and send it as if the user typed it
                var firstMsg = this.SeekerSession.FirstMessage();
                // Only a first message that carries attachments is replayed. Plain text first
                // messages are not.
                if (firstMsg != null && firstMsg.Activity.Attachments.Any())
                {
                    // The return value is discarded.
                    firstMsg.GetAttachmentTextAsMarkdown();
                    // SeekerMessageReceived is async void and catches its own errors, so failures
                    // inside it never reach this catch.
                    this.SeekerMessageReceived(this, firstMsg);
                }
            }
            catch (Exception e)
            {
                Log.Error($"Exception in " + e.TargetSite.Name, e);
            }
            return Task.CompletedTask;
        }
    }
}
