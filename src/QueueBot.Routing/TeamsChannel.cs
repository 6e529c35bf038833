/*
 * Routes waiting chat sessions to agents through a Teams channel. Sessions from RouteSession wait
 * in a concurrent dictionary keyed by session ID. A repeating prompt timer posts one adaptive card
 * listing the longest-waiting sessions into the configured channel as a new conversation, and
 * keeps its ID in _lastPrompt. PickChat turns an agent's pick into an AgentResponseInfo on the
 * shared AgentResponseQueue, and that queue's ResponseReceived event runs AgentResponseReceived.
 * That handler takes the session's pick lock, connects the agent through an alias bot in a 1:1
 * conversation, and reports the outcome over IPC and into the prompt thread. A one-second cleanup
 * timer drops sessions that ShouldContinueRouting rejects and times them out on the thread pool.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;
using AdaptiveCards;
using DataLayer;
using Chime.Enums;
using QueueBot.Interfaces;
using Chime.IPC;
using Chime.IPC.Messages;
using System.Collections.Concurrent;
using Chime.Settings;
using QueueBot.Teams;
using QueueBot.Base;
using System.Threading;
using DataLayer.DTOs;
using DataLayer.DTOs.Alert;
using DataLayer.DTOs.Queue;
using log4net;
using Microsoft.Bot.Connector.Authentication;
using Microsoft.Bot.Schema.Teams;
using Microsoft.Bot.Schema;

namespace QueueBot.Routing
{
    public class TeamsChannel : RouteMethod
    {
        #region private fields
        /// <summary>
        /// Upper bound on sessions drawn on one prompt card; with 8 waiting, the card shows 5
        /// session containers plus a "Showing 5 of 8" notice linking to the monitor page.
        /// </summary>
        public const int MaxPromptSessions = 5;
        #endregion private fields

        public override RouteMethods RouteMethodType => RouteMethods.TeamsChannel;

        /// <summary>
        /// Repeating prompt timer; its interval is reread from ExpertTimeOutSeconds on every tick,
        /// so a changed setting applies from the next cycle.
        /// </summary>
        private readonly System.Timers.Timer _promptTimer;
        /// <summary>
        /// Cleanup timer; AutoReset is left at the System.Timers default of true, so it fires every
        /// second until disposed.
        /// </summary>
        private readonly System.Timers.Timer _sessionCleanupTimer;
        /// <summary>
        /// Waiting sessions keyed by SessionID, touched from both timer threads, the response
        /// handler and RouteSession, hence the concurrent dictionary; entries leave on a successful
        /// pick or through cleanup.
        /// </summary>
        private readonly ConcurrentDictionary<int, ISession> _routingSessions = new ConcurrentDictionary<int, ISession>();

        /// <summary>
        /// Conversation ID of the latest channel prompt; used to clear stale responses, to find
        /// competing picks, as the thread for status posts and as PromptChatId in PickChat; null
        /// until the first post succeeds.
        /// </summary>
        private ChatID _lastPrompt;
        /// <summary>
        /// Main bot credentials built from the queue's login, used for channel posts and for agent
        /// lookups in PickChat.
        /// </summary>
        private readonly MicrosoftAppCredentials _botCredentials;

        public TeamsChannel(IExpertRouter router) : base(router)
        {
            // The timer starts at once, so the first automatic tick comes one timeout after
            // construction; an empty dictionary makes that tick return early.
            _promptTimer = new System.Timers.Timer
            {
                AutoReset = true,
                Interval = TimeSpan.FromSeconds(Router.RoutingSettings.ExpertTimeOutSeconds).TotalMilliseconds
            };
            _promptTimer.Elapsed += PromptTimerOnElapsed;
            // We want to start right away
            _promptTimer.Start();
            _sessionCleanupTimer = new System.Timers.Timer
            {
                Interval = TimeSpan.FromSeconds(1.0).TotalMilliseconds
            };
            _sessionCleanupTimer.Elapsed += SessionCleanupTimerOnElapsed;
            _sessionCleanupTimer.Start();

            QueueLoginCredentials creds = router.Info.Creds;
            _botCredentials = new MicrosoftAppCredentials(creds.BotId, creds.ClearPassword);
            
            // Subscribes to the process-wide response queue; responses for session IDs not held in
            // this instance's dictionary get the "cannot pick" reply in AgentResponseReceived.
            AgentResponseQueue.Instance.ResponseReceived += AgentResponseReceived;
        }

        protected override void Dispose(bool disposing)
        {
            // Disposing both timers stops further prompt and cleanup ticks before the base class
            // is disposed.
            _promptTimer.Dispose();
            _sessionCleanupTimer.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// One prompt cycle: refresh the interval, post a fresh card into the channel, then raise
        /// OnAgentPrompted with every waiting session; RouteSession also calls this directly with
        /// null event args.
        /// </summary>
        private async void PromptTimerOnElapsed(object sender, ElapsedEventArgs e)
        {
            // Setting Interval on a running System.Timers.Timer restarts its countdown, so after
            // the immediate call from RouteSession the next automatic prompt is a full timeout
            // later.
            _promptTimer.Interval = TimeSpan.FromSeconds(Router.RoutingSettings.ExpertTimeOutSeconds).TotalMilliseconds;
            // No waiting sessions means no card and no OnAgentPrompted event this cycle.
            if (_routingSessions.IsEmpty)
                return;
            try
            {
                string teamChannelId = Router.RoutingSettings.TeamsChannelId;
                // A missing channel ID throws into the outer catch, so each tick only logs until a
                // channel is configured.
                if (string.IsNullOrEmpty(teamChannelId))
                {
                    throw new InvalidOperationException($"Queue {Router.Info.ID} {Router.Info.QueueName}: No Teams channel configured to receive notifications");
                }
                // Remove the old waiting response
                if(_lastPrompt != null)
                    AgentResponseQueue.Instance.ClearResponses(_lastPrompt);

                // Marks the service URL as trusted with no expiry so the connector sends the bot's
                // credentials on calls to it.
                AppCredentials.TrustServiceUrl(Router.RoutingSettings.DefaultServiceUrl, DateTime.MaxValue);
                using (var connectorClient = new CustomConnector(new Uri(Router.RoutingSettings.DefaultServiceUrl), _botCredentials, Router.RoutingSettings.WebUIOnly))
                {
                    // Normally we could leave this Id to 29:xyz. However since we are directly sending messages to Teams without passing back a WebhookSecret then Teams will reject this thread
                    var botUser = new ChannelAccount("28:" + _botCredentials.MicrosoftAppId);

                    IMessageActivity botMessage = Activity.CreateMessageActivity();
                    botMessage.From = botUser;
                    botMessage.Importance = ActivityImportance.High;
                    // The card reflects the dictionary as it is at this moment; sessions added
                    // later appear on the next cycle.
                    AdaptiveCard multiPromptCard = MakeMultiPromptCard();
                    botMessage.Attachments.Add(multiPromptCard.ToAttachment());
                    // Creating a conversation in a channel starts a new thread whose first post is
                    // botMessage, which is why every cycle yields a new prompt ID.
                    ConversationParameters conversationParameters = new ConversationParameters()
                    {
                        //List the bot account as a member
                        Bot = botUser,
                        // Exact channel the notification should be sent to
                        ChannelData = new TeamsChannelData
                        {
                            Channel = new ChannelInfo(teamChannelId)
                        },
                        // Our initial message
                        Activity = (Activity) botMessage
                    };
                    try
                    {
                        // This is the magic API that sends a message to the team channel
                        var conversationResourceResponse = await connectorClient.CreateConversationAsync(conversationParameters);
                        // Updated only on success; after a failed post _lastPrompt keeps the
                        // previous ID, whose responses were already cleared above.
                        _lastPrompt = new ChatID(conversationResourceResponse.Id);

                    }
                    catch (ErrorResponseException erEx)
                    {
                        Log.Error("Exception in " + erEx.TargetSite.Name, erEx);
                        if (erEx.Body?.Error != null)
                        {
                            Log.Error($"{erEx.Body.Error.Code}: {erEx.Body.Error.Message}");
                        }

                        Log.Warn(Newtonsoft.Json.JsonConvert.SerializeObject(erEx, Newtonsoft.Json.Formatting.Indented));
                    }
                    catch (Exception ex)
                    {
                        Log.Error("Exception in " + ex.TargetSite.Name, ex);
                        Log.Error(Newtonsoft.Json.JsonConvert.SerializeObject(ex, Newtonsoft.Json.Formatting.Indented));
                    }
                    
                    // Unlike the card, this list is not capped at MaxPromptSessions; it is sorted
                    // longest wait first and each entry's deadline is now plus the timeout, e.g.
                    // now + 60 s for a 60-second setting.
                    PromptAgentSession[] promptAgentSessions = _routingSessions.Values.OrderByDescending(s => s.WaitTime.Elapsed())
                        .Select(s => new PromptAgentSession(s, DateTime.UtcNow.AddSeconds(Router.RoutingSettings.ExpertTimeOutSeconds),
                            Router.RoutingSettings.WebUIOnly, Router.RoutingOptions.HasFlag(RoutingOptions.PromptMentions))).ToArray();
                    Router.OnAgentPrompted(new PromptAgentEventArgs(Router.Info.ID, promptAgentSessions));
                }
            }
            catch (Exception ex)
            {

                Log.Error("Exception in " + ex.TargetSite.Name, ex);
            }
        }

        /// <summary>
        /// Builds the channel card: a heading, an overflow notice when more than MaxPromptSessions
        /// wait, then one container per session for the longest-waiting five.
        /// </summary>
        private AdaptiveCard MakeMultiPromptCard()
        {
            var multiPromptCard = new AdaptiveCard(ChimeSettings.Engine.AdaptiveCardVersion);
            multiPromptCard.Body.Add(new AdaptiveTextBlock("Waiting Chat Sessions:") {Size = AdaptiveTextSize.Medium, Weight = AdaptiveTextWeight.Bolder});
            if (_routingSessions.Count > MaxPromptSessions)
            {
                // Link to the monitor page for this queue's ID, built from the web server's scheme
                // and host name.
                string adminWebPageUrl = $"{ChimeSettings.WebServer.PreferredUriScheme}{ChimeSettings.WebServer.GetFQDN()}/Chime#!/agent/dash/{Router.Info.ID}/monitor";
                multiPromptCard.Body.Add(new AdaptiveTextBlock($"Showing {MaxPromptSessions} of {_routingSessions.Count} [See All Sessions]({adminWebPageUrl})"));
            }

            // ToList takes a snapshot so concurrent adds or removals cannot break the enumeration.
            foreach (ISession session in _routingSessions.Values
                .OrderByDescending(s => s.WaitTime.Elapsed()).Take(MaxPromptSessions).ToList())
            {
                var sessionContainer = new AdaptiveContainer();
                // Each session's text comes from its queue's templater for the NextSessionCrd
                // resource, filled with that session's variables.
                TextResourceValue textResource = session.IMQueue.QueueTextResourceTemplater.GenerateTextResource(
                    TextResourceTypes.NextSessionCrd,
                    new SystemVariables2(session));
                List<AdaptiveElement> containerItems;
                // Three shapes are handled: plain text becomes a wrapping text block, hero-card
                // JSON is first converted to adaptive-card JSON, and any other content type is
                // parsed as adaptive-card JSON directly.
                if (textResource.ContentType == "text/plain")
                {
                    containerItems = new List<AdaptiveElement>
                    {
                        new AdaptiveTextBlock(textResource.Text)
                        {
                            Wrap = true,
                        }
                    };
                }
                else
                {
                    string cardJson = textResource.Text;
                    if (textResource.ContentType == "application/vnd.microsoft.card.hero")
                    {
                        HeroCard activityHeroCard = Newtonsoft.Json.JsonConvert.DeserializeObject<HeroCard>(textResource.Text); 
                        cardJson = MessageUtilities.ConvertHeroCardToAdaptiveCardJson(activityHeroCard);
                    }

                    try
                    {
                        // Only the parsed card's Body elements are copied into the container; the
                        // rest of the parsed card is not used.
                        AdaptiveCardParseResult parseResult = AdaptiveCard.FromJson(cardJson);
                        // Parse warnings are logged as one "Code: Message" line each, and the card
                        // is still used.
                        if (parseResult.Warnings.Any())
                        {
                            Log.Warn(parseResult.Warnings.Aggregate(string.Empty,
                                (s, warning) => $"{s}{warning.Code}: {warning.Message}\r\n"));
                        }

                        containerItems = parseResult.Card.Body;
                    }
                    catch (Exception ex)
                    {
                        Log.Error($"Error generating agent prompt for session {session.SessionID}: original text:\r\n\t{cardJson}", ex);
                        containerItems = new List<AdaptiveElement>()
                        {
                            new AdaptiveTextBlock(@"FAILED TO RENDER TEXT RESOURCE")
                        };
                    }
                }

                sessionContainer.Items.AddRange(containerItems);
                
                multiPromptCard.Body.Add(sessionContainer);
            }

            return multiPromptCard;
        }

        /// <summary>
        /// Handles one agent's pick of a session; responses are ignored entirely while this route
        /// method is inactive.
        /// </summary>
        private async void AgentResponseReceived(object sender, AgentResponseInfo response)
        {
            if (!IsActive)
                return;

            try
            {
                int sessionId = response.SessionId;
                ISession session;
                // An unknown session ID means the session was already picked, removed or never
                // routed here; the agent is told in the thread the response came from.
                if (!_routingSessions.TryGetValue(sessionId, out session))
                {
                    Log.Warn($"Received response from agent {response.Expert.ExpertDN} for session {response.SessionId} - No waiting session with that ID found");

                    // The queue's NextSessionGoneCrd text is used when defined; otherwise a fixed
                    // plain-text refusal.
                    if (Router.Templater != null && Router.Templater.HasTextResource(TextResourceTypes.NextSessionGoneCrd))
                    {
                        await SendToTeamThread(response.PromptChatId,
                            Router.Templater.GenerateTextResource(TextResourceTypes.NextSessionGoneCrd,
                                new { }));
                    }
                    else
                    {
                        await SendToTeamThread(response.PromptChatId,
                            TextResourceValue.PlainText(TextResourceTypes.None,
                                $"You cannot pick this chat at this time"));
                    }

                    return;
                }

                Log.Info($"Session {session.SessionID}: Received response from agent {response.Expert.ExpertDN} for session {response.SessionId}");

                // PickLock serializes competing picks on one session, so a second agent waiting
                // here sees Connected state and gets AlreadyPicked instead of a second connection.
                using (await session.PickLock.UseWaitAsync())
                {
                    if (session.State == SessionState.Connected)
                    {
                        Log.Warn(
                            $"Session {session.SessionID}: Session has already been picked by another expert: {session.Expert?.Uri}");
                        AgentResponseQueue.Instance.RemoveResponse(response);
                        IpcSender.SendMessage(new PickChatResult(session, response.Expert, PickChatResultCode.AlreadyPicked,
                            response.OperationID));
                        return;
                    }

                    // Success returns early below; InvalidAgent and NoEndpointsAvailable post an
                    // explanation and break; RoutingError has no case and goes straight to the
                    // common failure steps after the switch.
                    RoutingResult routingResult = await ConnectToAgentWithAlias(session, response);
                    switch (routingResult)
                    {
                        case RoutingResult.RoutedSuccessfully:
                            // Seeker and agent are joined before the success result is sent over
                            // IPC.
                            await session.ConnectExpertWithSeeker();
                            IpcSender.SendMessage(new PickChatResult(session, response.Expert, PickChatResultCode.Success, response.OperationID));
                            // Other agents that also picked this chat get the news they missed out
                            var othersMissedOutResponses =
                                AgentResponseQueue.Instance.GetResponsesFor(_lastPrompt).Except(new[] { response });
                            foreach (AgentResponseInfo responseInfo in othersMissedOutResponses)
                            {
                                IpcSender.SendMessage(new PickChatResult(session, responseInfo.Expert, PickChatResultCode.AlreadyPicked,
                                    responseInfo.OperationID));
                            }
                            await SendToTeamThread(_lastPrompt, session.IMQueue.QueueTextResourceTemplater.GenerateTextResource(TextResourceTypes.NextSessionAgentCrd,
                                new SystemVariables2(session)));
                            // The session leaves the waiting set only after the agent is
                            // connected, so cleanup and new cards no longer list it.
                            _routingSessions.TryRemove(sessionId, out ISession _);
                            // Clears all responses tied to the prompt this pick came from, so they
                            // are not handled again.
                            AgentResponseQueue.Instance.ClearResponses(response.PromptChatId);
                            return;
                        // This path sends two IPC results: InvalidAgentId here, then
                        // AgentConnectFailed from the common failure steps.
                        case RoutingResult.InvalidAgent:
                            IpcSender.SendMessage(new PickChatResult(session, response.Expert, PickChatResultCode.InvalidAgentId, response.OperationID));
                            await SendToTeamThread(_lastPrompt, TextResourceValue.PlainText(TextResourceTypes.None, 
                                "Agent " + response.Expert.ExpertDN + " is not added to the queue"));
                            break;
                        case RoutingResult.NoEndpointsAvailable:
                            IpcSender.SendMessage(new PickChatResult(session, response.Expert, PickChatResultCode.NoEndpointsAvailable, response.OperationID));
                            await SendToTeamThread(_lastPrompt, TextResourceValue.PlainText(TextResourceTypes.None,
                                $"Agent {response.Expert.ExpertDN} is already handling the maximum number of chats ({response.Expert.MaxConcurrentChats})"));
                            break;
                    }

                    // Common failure steps: only this response is removed, leaving the session
                    // waiting and other agents' responses in place.
                    AgentResponseQueue.Instance.RemoveResponse(response);
                    IpcSender.SendMessage(new PickChatResult(session, response.Expert, PickChatResultCode.AgentConnectFailed, response.OperationID));
                }
            }
            catch (Exception ex)
            {
                Log.Error("Exception in " + ex.TargetSite.Name + ": " + ex.Message, ex);
            }
            
        }

        /// <summary>
        /// Each second, drops sessions that ShouldContinueRouting rejects and notifies their
        /// seekers off the timer thread.
        /// </summary>
        private void SessionCleanupTimerOnElapsed(object sender, ElapsedEventArgs e)
        {
            if (_routingSessions.Count == 0)
                return;
            List<int> removeSessions = new List<int>();
            // Iterates a snapshot; removals are collected and done after the loop.
            foreach (ISession session in _routingSessions.Values.ToList())
            {
                try
                {
                    if (ShouldContinueRouting(session))
                        continue;
                    removeSessions.Add(session.SessionID);
                    // The timeout notice runs on the thread pool so this tick doesn't wait on
                    // session calls; the dictionary removal below can happen before the queued
                    // work runs.
                    ThreadPool.QueueUserWorkItem(async state =>
                    {
                        try
                        {
                            Log.Warn(
                                    $"Seeker {session.Seeker.SipUri} has timed out in queue {Router.Info.QueueName}");
                            // Only sessions still Waiting get a notice: Timeout when the queue is
                            // online, QueueUnavailable when it is offline; other states are only
                            // logged and removed.
                            if (session.State == SessionState.Waiting)
                            {
                                if (Router.Info.Online)
                                    await session.Timeout();
                                else
                                    await session.QueueUnavailable();
                            }

                        }
                        catch (Exception ex)
                        {
                            Log.Error("Exception in " + ex.TargetSite.Name + ": " + ex.Message, ex);
                        }

                        return;
                    });
                }
                catch (Exception ex)
                {
                    Log.Error("Exception in " + ex.TargetSite.Name + ": " + ex.Message, ex);
                }
            }

            foreach (int removeSession in removeSessions)
            {
                _routingSessions.TryRemove(removeSession, out ISession _);
            }
        }

        /// <summary>
        /// Adds the session to the waiting set; TryAdd keeps the first entry when an ID is already
        /// present. The result is always RoutedSuccessfully because the actual connection happens
        /// later, when an agent picks.
        /// </summary>
        public override Task<RoutingResult> RouteSession(ISession session)
        {
            _routingSessions.TryAdd(session.SessionID, session);
            // The first waiting session triggers an immediate prompt instead of waiting up to a
            // full timeout; the async void call returns at its first await.
            if (_routingSessions.Count == 1)
            {
                // Immediately prompt the agents
                PromptTimerOnElapsed(this, null);
            }
            return Task.FromResult(RoutingResult.RoutedSuccessfully);
        }

        /// <summary>
        /// Posts a text resource into an existing conversation as the main bot, used for status
        /// messages in a prompt thread.
        /// </summary>
        private async Task SendToTeamThread(ChatID conversationId, TextResourceValue text)
        {
            var botUser = new ChannelAccount("28:" + _botCredentials.MicrosoftAppId);
            AppCredentials.TrustServiceUrl(Router.RoutingSettings.DefaultServiceUrl, DateTime.MaxValue);
            using (var connectorClient = new CustomConnector(new Uri(Router.RoutingSettings.DefaultServiceUrl), _botCredentials, Router.RoutingSettings.WebUIOnly))
            {
                IMessageActivity botMessage = Activity.CreateMessageActivity();
                botMessage.From = botUser;

                // The prompt's ChatID is turned into the conversation ID by its string form.
                botMessage.Conversation = new ConversationAccount(id: conversationId.ToString());
                
                TeamsMessageUtilities.AddResourceToMessage(text, botMessage);
                await connectorClient.SendToConversationAsync((Activity) botMessage);
            }
        }

        #region Sending and Receiving

        /// <summary>
        /// Connects the picking agent to the session through an alias bot: reserves an alias, opens
        /// a 1:1 conversation, sends the prompt and registers the agent session on the inbound
        /// connection.
        /// </summary>
        private static async Task<RoutingResult> ConnectToAgentWithAlias(ISession session, AgentResponseInfo response)
        {
            Guard.Against.Null(session, nameof(session));
            Guard.Against.Null(response, nameof(response));

            try
            {
                var listener = session.IMQueue.QueueListener as TeamsQueueListener;
                Guard.Against.Null(listener, nameof(listener));
                var inboundConnection = session.InboundConnection as TeamsInboundConnection;
                Guard.Against.Null(inboundConnection, nameof(inboundConnection));
                // Aliases are reserved per expert and session; null means none is free, which the
                // caller reports as the agent being at maximum concurrent chats.
                MicrosoftAppCredentials aliasCreds = listener.GetAvailableAlias(response.Expert.ID, session.SessionID, out var _);
                if (aliasCreds == null)
                    return RoutingResult.NoEndpointsAvailable;
                using (var connectorClient = new CustomConnector(new Uri(response.ServiceUrl), aliasCreds, response.WebOnly))
                {
                    try
                    {
                        // Create a 1:1 conversation with the agent
                        var botUser = new ChannelAccount("28:" + aliasCreds.MicrosoftAppId);
                        var agentAccount = response.AgentChannel.AsTeamsChannelAccount();
                        // Non-web agents get the account ID seen by this alias bot; web-only
                        // agents keep the channel account from the response.
                        if (!response.WebOnly)
                            agentAccount = await GetAgentIdForBot(connectorClient, response.PromptChatId, agentAccount, response.Expert);

                        // With the UX changes, we no longer need to send the agent a message to get the chat
                        // Instead, a new 1:1 conversation is created, so only the agent sees it and gets a push notification, then it shows in their Chats list

                        var conversationResourceResponse = await connectorClient.CreateOrGetDirectConversation(botUser, agentAccount, response.TenantId);
                        // The new agent conversation is announced over IPC before the prompt is
                        // sent into it.
                        IpcSender.SendMessage(new AgentChannelStartedMessage(conversationResourceResponse.Id, session.QueueID, AgentChannelType.TeamsConversation, response.Expert, session.SessionID));
                        var conversation = new ConversationAccount { Id = conversationResourceResponse.Id };
                        Activity botMessage = MakeAgentPrompt(session, botUser, agentAccount, response.ServiceUrl, conversation);
                        // Optionally @mention the user in the message text
                        if (session.IMQueue.Router.RoutingOptions.HasFlag(RoutingOptions.AtMentions))
                            botMessage.AddMentionToText(agentAccount);
                        await connectorClient.SendToConversationAsync(botMessage);
                        var agentBotSession = new AgentBotSession(botMessage, aliasCreds, response.WebOnly, session.SessionID, response.Expert.ID);
            #region Session Counting
                        // Stops the seeker's waiting-message timer now that an agent is being
                        // attached.
                        session.WaitingMessageTimer.Stop();
                        // Add the agent to the session with the routed connection
                        await inboundConnection.AddAgentSession(response.Expert.Uri, agentBotSession, ExpertResponse.Connect);

            #endregion
                        return RoutingResult.RoutedSuccessfully;
                    }
                    catch (ErrorResponseException erEx)
                    {
                        listener.ReleaseAlias(aliasCreds, response.Expert, session.SessionID);
                        Log.Error(
                            $"Session {session.SessionID}: Error connecting {response.Expert.Uri} to bot {aliasCreds.MicrosoftAppId} - check that bot is added to Teams for the user!");
                        Log.Error(
                            $"Session {session.SessionID}:{erEx.Body?.Error?.Code}: {erEx.Body?.Error?.Message}\r\n{erEx.Body?.Error?.InnerHttpError?.Body}",
                            erEx);
                        return RoutingResult.RoutingError;
                    }
                    catch (Exception ex)
                    {
                        Log.Error(
                            $"Session {session.SessionID}: Exception connecting agent {response.Expert.Uri} to seeker {session.Seeker.SeekerDN}",
                            ex);
                        listener.ReleaseAlias(aliasCreds, response.Expert, session.SessionID);
                        return RoutingResult.RoutingError;
                    }
                }

            }
            catch (InvalidOperationException ex)
            {
                Log.Error($"Session {session.SessionID}: Exception in {ex.TargetSite.Name}", ex);
                return RoutingResult.InvalidAgent;
            }
        }
        #endregion

        /// <summary>
        /// Finds the agent's account as seen by a given bot, caching per bot app ID in
        /// expert.TeamAccounts.
        /// </summary>
        private static async Task<TeamsChannelAccount> GetAgentIdForBot(CustomConnector connClient, ChatID chatId, 
            TeamsChannelAccount agentChannel, IExpert expert)
        {
            if (expert.TeamAccounts.TryGetValue(connClient.Credentials.MicrosoftAppId, out TeamsChannelAccount cachedAccount))
            {
                Log.Debug($"Returning cached account for {connClient.Credentials.MicrosoftAppId}, user {expert.LoginName} = {cachedAccount.Id}");
                return cachedAccount;
            }

            // Lists the members of the prompt conversation the pick came from and matches the
            // agent by AadObjectId.
            var agentMembers = (await connClient.GetConversationMembersAsync(chatId.ToString())).AsTeamsChannelAccounts().ToList();
            Log.Debug(agentMembers.Aggregate("Conversation Members:\r\n",
                (s, account) => s + "\t" + account.AadObjectId + "\r\n"));
            Log.Debug($"Response ID: {agentChannel.AadObjectId}");
            foreach (TeamsChannelAccount memberAccount in agentMembers)
            {
                if (agentChannel.AadObjectId == memberAccount.AadObjectId)
                {
                    // The first match is cached so later picks through this bot skip the member
                    // lookup.
                    expert.TeamAccounts[connClient.Credentials.MicrosoftAppId] = memberAccount;
                    return memberAccount;
                }
            }
            // No match returns the input account uncached, so the next call queries the members
            // again.
            return agentChannel;
        }

        /// <summary>
        /// Builds the prompt activity sent to the agent in the new conversation, carrying session
        /// context data and the queue's NextSessionInqCrd text.
        /// </summary>
        private static Activity MakeAgentPrompt(ISession session, ChannelAccount botAccount, TeamsChannelAccount agentAccount, string serviceUrl, ConversationAccount conversation)
        {
            IMessageActivity agentPrompt = Activity.CreateMessageActivity();
            agentPrompt.From = botAccount;
            agentPrompt.Recipient = agentAccount;
            agentPrompt.Conversation = conversation;
            agentPrompt.ServiceUrl = serviceUrl;
            agentPrompt.ChannelData = new ChimeContextData(session, "sip:" + agentAccount.UserPrincipalName);
            // Accounts whose ID lacks the 29: prefix get a custom channel ID instead of the
            // default.
            if (!agentAccount.Id.StartsWith("29:"))
                agentPrompt.ChannelId = "ChimeHttp";

            TeamsMessageUtilities.AddResourceToMessage(session.IMQueue.QueueTextResourceTemplater.GenerateTextResource(TextResourceTypes.NextSessionInqCrd,
                new SystemVariables2(session)), agentPrompt);

            // Logging is wrapped so a serialization error cannot stop the prompt from being
            // returned and sent.
            try
            {
                Log.Info($"Sending ExpertConnected to {Newtonsoft.Json.JsonConvert.SerializeObject(agentAccount)}:\r\n " + Newtonsoft.Json.JsonConvert.SerializeObject(agentPrompt, Newtonsoft.Json.Formatting.Indented));
            }
            catch (Exception ex)
            {
                Log.Error("Error constructing ExpertConnected message", ex);
                
            }

            return (Activity)agentPrompt;
        }

        /// <summary>
        /// Turns a pick from outside Teams into a queued AgentResponseInfo tied to the current
        /// prompt; declines are ignored.
        /// </summary>
        public override async Task PickChat(PickChatArguments args)
        {
            // What the heck - None of the checks below was a sufficient guard
            if (args.Session == null) throw new ArgumentNullException("Session");
            // Errors inside this try, including the ArgumentExceptions below, are logged and not
            // rethrown, so callers only see the null-session exception; the matching IPC result is
            // sent before each throw.
            try
            {
                if (args.IsDecline)
                    return;
                IExpert agent = args.Session.IMQueue.ExpertList[args.ExpertId];
                if (agent == null)
                {
                    IpcSender.SendMessage(new PickChatResult(args.Session, args.ExpertId, PickChatResultCode.InvalidAgentId, args.OperationID));
                    throw new ArgumentException($"Session {args.Session.SessionID}: No agent found with id {args.ExpertId}",
                        nameof(args.ExpertId));
                }

                TeamsChannelAccount agentChannelAccount = await TeamsHelpers.GetAgentChannelAccount(
                    agent, _botCredentials, Router.RoutingSettings, args.IsWeb);
                if (agentChannelAccount == null)
                {
                    IpcSender.SendMessage(new PickChatResult(args.Session, agent, PickChatResultCode.AgentNotInTeam, args.OperationID));
                    throw new ArgumentException($"Session {args.Session.SessionID}: No agent found with id {args.ExpertId} in Team for queue",
                        nameof(args.ExpertId));
                }

                // The response starts as non-web with the settings' tenant and service URL;
                // WebOnly is then overwritten from args.IsWeb.
                var response = new AgentResponseInfo(
                    agent,
                    agentChannelAccount,
                    _lastPrompt,
                    ChimeSettings.Directory.AzureAD.AzureADTenantID,
                    Router.RoutingSettings.DefaultServiceUrl, 
                    false);

                response.SessionId = args.Session.SessionID;
                response.OperationID = args.OperationID;
                response.WebOnly = args.IsWeb;
                
                Log.Debug($"Pick chat broadcast");
                
                // Queuing the response is the whole hand-off; the connection work happens in
                // AgentResponseReceived.
                AgentResponseQueue.Instance.AddResponse(response);

            }
            catch (Exception ex)
            {
                Log.Error($"Session {args.Session.SessionID}: Exception in " + ex.TargetSite.Name, ex);
            }

        }

        public override IEnumerable<ISession> GetWaitingChats()
        {
            // Returns a snapshot list, so callers can enumerate while sessions are added or
            // removed.
            return _routingSessions.Values.ToList();
        }

        /// <summary>
        /// One shared logger for the class, named after the declaring type.
        /// </summary>
        private static readonly ILog Log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

    }
}
