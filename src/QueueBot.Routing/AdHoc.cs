using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using Chime.Enums;
using Chime.IPC;
using Chime.IPC.Messages;
using Chime.Settings;
using DataLayer.DTOs;
using log4net;
using Microsoft.Bot.Connector.Authentication;
using Microsoft.Bot.Schema;
using QueueBot.Interfaces;
using QueueBot.Teams;

namespace QueueBot.Routing
{
    /// <summary>
    /// One-to-one routing: each waiting session is offered to one available agent at a time (highest priority first,
    /// then the least busy). An agent who declines or lets the offer expire is locked out for a while and the next one is asked.
    /// </summary>
    public class AdHoc : RouteMethod
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private readonly ConcurrentDictionary<int, ISession> _waiting = new ConcurrentDictionary<int, ISession>();
        private readonly AgentPromptConnections _prompts = new AgentPromptConnections();
        private readonly System.Timers.Timer _timer;
        private int _ticking;

        public AdHoc(IExpertRouter router) : base(router)
        {
            _timer = new System.Timers.Timer(1000) { AutoReset = true };
            _timer.Elapsed += OnTick;
            _timer.Start();
        }

        public override RouteMethods RouteMethodType => RouteMethods.AdHoc;

        public override Task<RoutingResult> RouteSession(ISession session)
        {
            _waiting[session.SessionID] = session;
            return Task.FromResult(PromptNextAgent(session) ? RoutingResult.RoutedSuccessfully : RoutingResult.NoExpertsAvailable);
        }

        public override IEnumerable<ISession> GetWaitingChats()
        {
            return _waiting.Values.ToList();
        }

        public override async Task PickChat(PickChatArguments args)
        {
            var session = args.Session ?? throw new ArgumentNullException(nameof(args.Session));
            var agent = Router.ExpertList[args.ExpertId];
            if (agent == null)
            {
                IpcSender.SendMessage(new PickChatResult(session, args.ExpertId, PickChatResultCode.InvalidAgentId, args.OperationID));
                return;
            }

            var prompted = _prompts.TryGetAgentPrompt(session.SessionID, out var prompt) && prompt.Expert.ID == agent.ID;
            if (args.IsDecline)
            {
                if (prompted)
                {
                    Decline(prompt, ExpertResponse.Decline);
                }

                return;
            }

            using (await session.PickLock.UseWaitAsync())
            {
                if (session.State != SessionState.Waiting || !_waiting.TryRemove(session.SessionID, out _))
                {
                    IpcSender.SendMessage(new PickChatResult(session, agent, PickChatResultCode.AlreadyPicked, args.OperationID));
                    return;
                }

                if (_prompts.TryGetAgentPrompt(session.SessionID, out var open))
                {
                    _prompts.RemoveAgentPrompt(open);
                }

                var result = await ConnectAgent(session, agent, args.IsWeb);
                if (result != RoutingResult.RoutedSuccessfully && session.State == SessionState.Waiting)
                {
                    _waiting[session.SessionID] = session;
                }

                IpcSender.SendMessage(new PickChatResult(session, agent, ToResultCode(result), args.OperationID));
            }
        }

        private static PickChatResultCode ToResultCode(RoutingResult result)
        {
            switch (result)
            {
                case RoutingResult.RoutedSuccessfully:
                    return PickChatResultCode.Success;
                case RoutingResult.NoEndpointsAvailable:
                    return PickChatResultCode.NoEndpointsAvailable;
                case RoutingResult.InvalidAgent:
                    return PickChatResultCode.AgentNotInTeam;
                default:
                    return PickChatResultCode.AgentConnectFailed;
            }
        }

        private void OnTick(object sender, ElapsedEventArgs e)
        {
            if (Interlocked.Exchange(ref _ticking, 1) == 1)
            {
                return;
            }

            try
            {
                foreach (var prompt in _prompts.TimedOutPrompts())
                {
                    Decline(prompt, ExpertResponse.Ignore);
                }

                foreach (var session in _waiting.Values.ToList())
                {
                    if (!ShouldContinueRouting(session))
                    {
                        _waiting.TryRemove(session.SessionID, out _);
                        if (_prompts.TryGetAgentPrompt(session.SessionID, out var prompt))
                        {
                            _prompts.RemoveAgentPrompt(prompt);
                        }

                        if (session.State == SessionState.Waiting)
                        {
                            Log.Warn($"Seeker {session.Seeker.SipUri} has timed out in queue {Router.Info.QueueName}");
                            Task.Run(() => Router.Info.Online ? session.Timeout() : session.QueueUnavailable());
                        }
                    }
                    else if (!_prompts.TryGetAgentPrompt(session.SessionID, out _))
                    {
                        PromptNextAgent(session);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error($"Queue {Router.Info.QueueName}: Exception in {ex.TargetSite?.Name}", ex);
            }
            finally
            {
                Interlocked.Exchange(ref _ticking, 0);
            }
        }

        private void Decline(ConnectAgentArgs prompt, ExpertResponse reason)
        {
            _prompts.RemoveAgentPrompt(prompt);
            Log.Info($"Session {prompt.Session.SessionID}: agent {prompt.Expert.ExpertDN} {(reason == ExpertResponse.Ignore ? "did not answer" : "declined")}");
            prompt.Session.Logger.LogExpertDecline(prompt.Expert, reason);
            Router.TempUnavailableList.TryAdd(prompt.Expert);
            if (_waiting.ContainsKey(prompt.Session.SessionID))
            {
                PromptNextAgent(prompt.Session);
            }
        }

        /// <summary>
        /// Offers the session to the best agent who is free, not locked out and not yet asked for it.
        /// </summary>
        private bool PromptNextAgent(ISession session)
        {
            Router.TempUnavailableList.Refresh();
            var locked = new HashSet<IExpert>(Router.TempUnavailableList.Agents);
            var candidates = new HashSet<IExpert>(Router.ExpertList.ExpertsNotFullyUtilized.Intersect(Router.ExpertList.ExpertsNotMaxedForDay)
                .Where(e => e.Available && !locked.Contains(e) && !session.PromptedAgents.Contains(e)));
            if (candidates.Count == 0)
            {
                session.PromptedAgents.Clear();
                return false;
            }

            var agent = Router.ExpertList.SortExpertsByPriorityLevels(candidates)
                .First(level => level.Length > 0)
                .OrderBy(e => e.CurrentSeekerCount)
                .First();
            var until = DateTime.UtcNow.AddSeconds(Router.RoutingSettings.ExpertTimeOutSeconds);
            session.PromptedAgents.Add(agent);
            _prompts.AddPrompt(new ConnectAgentArgs(session, agent, until));
            Log.Info($"Session {session.SessionID}: offering the chat to agent {agent.ExpertDN} until {until:O}");
            Router.OnAgentPrompted(new PromptAgentEventArgs(Router.Info.ID,
                new PromptAgentSession(agent, session, until, false, Router.RoutingSettings.WebUIOnly,
                    Router.RoutingOptions.HasFlag(RoutingOptions.HideAcceptInTeamsButtonWebUi), Router.RoutingOptions.HasFlag(RoutingOptions.ForceInviteAccept))));
            return true;
        }

        /// <summary>
        /// Opens the bot's conversation with the agent (in Teams, or in the web UI), joins the agent to the session and connects it.
        /// </summary>
        private async Task<RoutingResult> ConnectAgent(ISession session, IExpert agent, bool isWeb)
        {
            var listener = session.IMQueue.QueueListener as TeamsQueueListener;
            var inbound = session.InboundConnection as TeamsInboundConnection;
            if (listener == null || inbound == null)
            {
                return RoutingResult.RoutingError;
            }

            var credentials = listener.GetAvailableAlias(agent.ID, session.SessionID, out _);
            if (credentials == null)
            {
                return RoutingResult.NoEndpointsAvailable;
            }

            try
            {
                var webOnly = isWeb || Router.RoutingSettings.WebUIOnly;
                var account = await TeamsHelpers.GetAgentChannelAccount(agent, credentials, Router.RoutingSettings, webOnly);
                if (account == null)
                {
                    listener.ReleaseAlias(credentials, agent, session.SessionID);
                    return RoutingResult.InvalidAgent;
                }

                var serviceUrl = Router.RoutingSettings.DefaultServiceUrl;
                AppCredentials.TrustServiceUrl(serviceUrl, DateTime.MaxValue);
                using (var connector = new CustomConnector(new Uri(serviceUrl), credentials, webOnly))
                {
                    var bot = credentials.GetBotChannelAccount();
                    var conversation = await connector.CreateOrGetDirectConversation(bot, account, ChimeSettings.Directory.AzureAD.AzureADTenantID);
                    IpcSender.SendMessage(new AgentChannelStartedMessage(conversation.Id, session.QueueID, AgentChannelType.ConnectedChat, agent, session.SessionID));

                    var prompt = (Activity)Activity.CreateMessageActivity();
                    prompt.Id = Guid.NewGuid().ToString();
                    prompt.From = bot;
                    prompt.Recipient = account;
                    prompt.Conversation = new ConversationAccount { Id = conversation.Id };
                    prompt.ServiceUrl = serviceUrl;
                    prompt.ChannelId = account.Id.StartsWith("29:") ? "msteams" : "ChimeHttp";
                    prompt.ChannelData = new ChimeContextData(session, agent.Uri);
                    TeamsMessageUtilities.AddResourceToMessage(session.IMQueue.QueueTextResourceTemplater.GenerateTextResource(TextResourceTypes.NextSessionInqCrd, new QueueBot.Base.SystemVariables2(session)), prompt);
                    await connector.SendToConversationAsync(prompt);

                    var agentSession = new AgentBotSession(prompt, credentials, webOnly, session.SessionID, agent.ID);
                    session.WaitingMessageTimer.Stop();
                    await inbound.AddAgentSession((SipUri)agent.Uri, agentSession, ExpertResponse.Picked);
                }

                return await session.ConnectExpertWithSeeker() ? RoutingResult.RoutedSuccessfully : RoutingResult.RoutingError;
            }
            catch (Exception ex)
            {
                Log.Error($"Session {session.SessionID}: Exception connecting agent {agent.Uri} to seeker {session.Seeker.SeekerDN}", ex);
                listener.ReleaseAlias(credentials, agent, session.SessionID);
                return RoutingResult.RoutingError;
            }
        }

        protected override void Dispose(bool disposing)
        {
            _timer.Dispose();
            base.Dispose(disposing);
        }
    }
}
