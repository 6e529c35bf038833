using AdaptiveCards;
using Chime.Enums;
using Chime.IPC.Messages;
using Chime.IPC;
using Chime.Interviews;
using DataLayer.DTOs;
using DataLayer.Eventing;
using DataLayer;
using log4net;
using QueueBot.Base;
using QueueBot.Interfaces;
using QueueBot.Teams;
using Microsoft.Bot.Schema;
using Newtonsoft.Json;
using System.Collections.Generic;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Chime.Settings;

namespace QueueBot.SessionStateMachine.States
{
    /// <summary>
    /// Hands the seeker's conversation to the queue's first bot over Direct Line. It leaves this
    /// state by routing to an agent, by transferring to another queue, or by deflecting when the
    /// bot ends the chat.
    /// </summary>
    public class BotState : ChimeSessionState
    {
        //we do not need to dispose this object
#pragma warning disable CA2213 // Disposable fields should be disposed
        private DirectLineSession _botSession;
#pragma warning restore CA2213 // Disposable fields should be disposed
        private bool WasTransferred { get; set; }
        private static readonly ILog Log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public BotState(ISession session, ISessionStateMachine stateMachine)
            : base(session, stateMachine, SessionState.Bot)
        {
        }

        public override async Task EnterAsync(SessionState? previousState = null)
        {
            //escape if no bots are assigned
            if (!Queue.Bots.Any())
            {
                //we need to fire this event still...
                await NextState();
                return;
            }

            SendInitialState(previousState);    // put session in NotAssigned/Bot state, request bot info
            // Only the first bot on the queue is used.
            var bot = Queue.Bots.FirstOrDefault();

            try
            {
                _botSession = new DirectLineSession(Session, bot);
                _botSession.SlashCommandReceived += BotSessionSlashCommandReceived;
                // Exceptions from RouteToAgent are caught and logged inside that method, so this
                // async handler does not rethrow them.
                _botSession.SocketError += async (object sender, Exception ex) =>
                {
                    Log.Error($"Session {Session.SessionID} - Exception in " + ex.TargetSite.Name, ex);
                    await RouteToAgent();
                };

                await _botSession.Start();
                // The seeker's original question is the first message the bot sees.
                await _botSession.SendMessage(Session.Question);
            }
            catch (Exception ex)
            {
                // Any failure creating, starting or messaging the bot falls through to the agent
                // transition.
                Log.Error($"Session {Session.SessionID} error invoking bot {bot?.BotName}", ex);
                //remove bots and try to route
                await NextState();
                return;
            }
        }

        public override async Task NextState()
        {
            // If this state was entered from TransitionToAgent, going back there would loop
            // between the two states, so the base transition is used instead.
            if (StateMachine.GetPreviousState() == SessionState.TransitionToAgent)
            {
                await base.NextState();
                return;
            }
            await ChangeState(SessionState.TransitionToAgent);
        }

        [Obsolete("We don't use this text resource anymore...")]
        public static AdaptiveCard BuildBotChoiceCard(DataLayer.DTOs.Queue.TextResourceValue resource, string toAgentLabel, string submitLabel, List<BotInfo> bots)
        {
            if (string.IsNullOrEmpty(submitLabel))
            {
                submitLabel = "Submit";
            }

            AdaptiveCard card = new AdaptiveCard(ChimeSettings.Engine.AdaptiveCardVersion);

            //old data from before we moved from hero cards to adaptive cards
            if (resource.ContentType == "application/vnd.microsoft.card.hero")
            {
                // This rewrites the caller's resource in place, so later uses of it see adaptive
                // card JSON.
                var heroCard = JsonConvert.DeserializeObject<HeroCard>(resource.Text);
                resource.Text = MessageUtilities.ConvertHeroCardToAdaptiveCardJson(heroCard);
                resource.ContentType = "application/vnd.microsoft.card.adaptive";
            }

            if (resource.ContentType == "text/plain")
            {
                card.Body.Add(new AdaptiveTextBlock(resource.Text) { Wrap = true });
            }
            else if (resource.ContentType == "application/vnd.microsoft.card.adaptive")
            {
                var parseResult = AdaptiveCard.FromJson(resource.Text);
                if (parseResult.Warnings.Any())
                {
                    // Warnings are joined one per line, for example "code: message\r\n" for each
                    // warning.
                    Log.Warn(parseResult.Warnings.Aggregate(string.Empty, (s, warning) => $"{s}{warning.Code}: {warning.Message}\r\n"));
                }
                // FromJson can yield a null card when parsing fails. The check below replaces it
                // with an empty card.
                card = parseResult.Card;
            }

            //error parsing the JSON, just make a new card
            if (card == null)
            {
                card = new AdaptiveCard(ChimeSettings.Engine.AdaptiveCardVersion);
            }

            Dictionary<string, string> botLabels = new Dictionary<string, string>();
            foreach (var bot in bots)
            {
                // Dictionary.Add throws if two bots share a RegistryId.
                botLabels.Add($"/bot {bot.RegistryId}", bot.BotName);
            }

            // "/agent" is added last, so it appears at the bottom of the choices. Bot keys all
            // start with "/bot ", so it cannot collide with them.
            botLabels.Add("/agent", toAgentLabel);

            var choiceSet = new AdaptiveChoiceSetInput
            {
                Id = "botselection",
                Choices = new List<AdaptiveChoice>()
            };

            foreach (var kvp in botLabels)
            {
                // A null bot name becomes an empty title, so the choice still renders.
                choiceSet.Choices.Add(new AdaptiveChoice { Title = kvp.Value ?? "", Value = kvp.Key });
            }

            // The agent choice is preselected.
            choiceSet.Value = "/agent";
            card.Body.Add(choiceSet);

            card.Actions = new List<AdaptiveAction>
            {
                new AdaptiveSubmitAction{ Title = submitLabel }
            };

            return card;
        }

        public override async Task ReceiveMessage(MessageReceivedEventArgs e)
        {
            // After a transfer, seeker messages are not passed to the bot and skip the base
            // handling too.
            if (WasTransferred)
            {
                return;
            }
            try
            {
                // "/agent" is the value the choice card below gives to its agent option. It routes
                // even when no bot session exists.
                if (e.Message == "/agent")
                {
                    Log.Debug($"Queue {Queue.QueueName} Session {Session.SessionID}: routing conversation to agent");
                    await RouteToAgent();
                }
                else if (BotSlashCommands.IsEndCommand(e.Message))
                {
                    Log.Debug($"Queue {Queue.QueueName} Session {Session.SessionID}: Ending conversation with {_botSession?.Bot.BotName}");
                    await DeflectChat();
                }
                else if (_botSession != null)
                {
                    await _botSession.SendMessage(e.Message, e.FormData, e.Attachments);
                }
            }
            catch (Exception ex)
            {
                Log.Error($"Session {Session.SessionID} - Exception in " + ex.TargetSite.Name, ex);
            }
            finally
            {
                // This runs in finally, so the base handling still happens when forwarding to the
                // bot throws.
                await base.ReceiveMessage(e);
            }
        }

        // Bots receive agent slash commands /transfer-to-queue or /route-to-agent
        // We intercept here and call TransferToQueue or RouteChatToAgent.
        //
        // These commands are only triggered if we have a DirectLineSession, so we should
        // not need to check to see if we are in the bot state (that will be the case if
        // _botSession is not null).
        private async void BotSessionSlashCommandReceived(object sender, DirectLineBotSlashCommandEventArgs e)
        {
            // Events from a bot session that has been disposed or replaced are ignored. Once the
            // session is cleared, _botSession is null and no late sender matches it.
            if (sender != _botSession)
                return;

            try
            {
                if (BotSlashCommands.IsRouteToAgent(e.Command, out string skillTag))
                {
                    //if the bot passed a skill tag record it and write it to the DB
                    if (!string.IsNullOrEmpty(skillTag))
                    {
                        Seeker.AppendToSkillTags(new List<string>() { skillTag });
                        DashboardData.Instance.SetSessionSeekerDataJson(Session.SessionID, Seeker.SeekerDataJson);
                    }

                    Log.Debug($"Queue {Queue.QueueName} Session {Session.SessionID}: routing conversation to agent");
                    await RouteToAgent();
                }
                else if (BotSlashCommands.IsEndCommand(e.Command))
                {
                    Log.Debug($"Queue {Queue.QueueName} Session {Session.SessionID}: Ending conversation with {_botSession?.Bot.BotName}");
                    await DeflectChat();
                }
                else if (BotSlashCommands.IsTransferToQueue(e.Command, out int toQueueId))
                {
                    var queueIds = QueueData.Instance.GetQueueIds(QueueFilter.Definitions);
                    // Only positive ids of defined queues are accepted. Anything else is logged
                    // and the bot conversation continues.
                    if (toQueueId > 0 && queueIds.Contains(toQueueId))
                    {
                        await TransferToQueue(toQueueId);
                    }
                    else
                    {
                        Log.Error($"Queue {Queue.QueueName} Session {Session.SessionID}: Invalid transfer-to-queue command received from bot {_botSession?.Bot.BotName} - {e.Command}");
                    }
                }
                else
                {
                    Log.Warn($"Queue {Queue.QueueName} Session {Session.SessionID}: Unknown command received from bot {_botSession?.Bot.BotName} - {e.Command}");
                }
            }
            catch (Exception ex)
            {
                Log.Error($"Queue {Queue.QueueName} Session {Session.SessionID}: Exception in " + ex.TargetSite.Name, ex);
            }
        }

        // Ok, so this is a bit obtuse to explain, but there are three of these counter variables
        // that help us determine when to route:
        //  - WasTransferred:  The seeker was successfully transferred to another queue, stop
        //                     processing any further messages from the bot
        //  - _wasDeflected:   The bot requested to end the conversation,
        //                     stop processing any further messages from the bot.
        //  - _wasRouted:      The bot session was ended, either transfer or route to agent
        //                     occurred, stop processing any further messages from the bot.
        private int _wasDeflected = 0;
        /// <summary>
        /// Incremented by both TransferToQueue and RouteToAgent, so it guards against either one
        /// running after the other.
        /// </summary>
        private int _wasRouted = 0;

        private async Task TransferToQueue(int transferQueueId)
        {
            // The counter is claimed before any cleanup, so only the first transfer runs. It is
            // the same counter RouteToAgent uses, so once a transfer has started, a later
            // route-to-agent will not call NextState.
            if (Interlocked.Increment(ref _wasRouted) > 1)
            {
                return;
            }

            if (_botSession != null)
            {
                try
                {
                    // tell the bot we are done
                    await _botSession.EndConversation();
                }
                finally
                {
                    //record the analytics for this bot
                    EngineData.Instance.RecordBotFailure(Queue.ID, Session.SessionID, _botSession.Bot.RegistryId, _botSession.BotSessionStartedUtc);

                    _botSession?.Dispose();
                    _botSession = null;
                }
            }

            Log.Info($"Session {Session.SessionID}: Transferring chat to queue {transferQueueId}");

            IpcSender.SendMessage(new TransferChatMessage(transferQueueId, Session));

            var sysVars = new SystemVariables2(Session)
            {
                TransferTo = QueueData.Instance.GetQueueName(transferQueueId)
            };
            await Session.SendTextResourceToSeeker(TextResourceTypes.TransferChat, sysVars);

            // The seeker is disconnected before the Transferred state change is posted and the
            // session end is logged.
            await Session.Disconnect(false);   //disconnect seeker

            var
            changed = Session.CreateStateChange(SessionState.Transferred, State);

            // Let the system know we are done
            EventQueue.Instance.PostEvent(changed);
            Logger.LogSessionState(SessionState.Transferred);
            SessionLoggingData.Instance.LogSessionEnd(Session.SessionID);
            SessionLoggingData.Instance.ClearQuestion(ChimeSettings.DB.ClearQuestionAtEnd, Session.SessionID, Seeker);

            //make sure to stop processing future messages from the bot
            WasTransferred = true;
        }

        private async Task RouteToAgent()
        {
            try
            {
                if (_botSession != null)
                {
                    try
                    {
                        // tell the bot we are done
                        await _botSession.EndConversation();
                    }
                    finally
                    {
                        //record the analytics for this bot
                        EngineData.Instance.RecordBotFailure(Queue.ID, Session.SessionID, _botSession.Bot.RegistryId, _botSession.BotSessionStartedUtc);

                        _botSession?.Dispose();
                        _botSession = null;
                    }
                }

                //we ignore anything from the bot afer this
                if (Interlocked.Increment(ref _wasRouted) > 1)
                {
                    // A second route, or a route after a transfer, stops here, so NextState runs
                    // at most once per bot session. The bot session has already been ended and
                    // cleared above, so a repeated call is harmless.
                    return;
                }

                await NextState();
            }
            catch (Exception ex)
            {
                Log.Error($"Session: {Session.SessionID} - Exception in {ex.TargetSite.Name}", ex);
            }
        }

        /// <summary>
        /// When a bot is active, this is how it can tell Queue Bot that the chat has
        /// been answered and the chat should be ended/deflected.
        /// </summary>
        /// <returns></returns>
        private async Task DeflectChat()
        {
            // There is nothing to end without a bot session, so a repeated end command after
            // disposal does nothing here.
            if (_botSession == null)
            {
                return;
            }

            try
            {
                // tell the bot we are done
                await _botSession.EndConversation();

                Log.Debug($"Queue {Queue.QueueName} Session {Session.SessionID}: Deflecting session by bot {_botSession?.Bot?.BotName}");

                if (_botSession?.Bot != null)
                {
                    //record the bot success i.e. deflection
                    EngineData.Instance.RecordBotDeflection(Queue.ID, Session.SessionID, _botSession.Bot.RegistryId, _botSession.BotSessionStartedUtc);

                    var data = new Dictionary<string, string>()
                    {
                        {"DeflectionReason", DeflectionReason.BotResolvedQuestion.ToString() }
                    };

                    Session.UpdateSeekerData(data);
                }

            }
            finally
            {
                //tell DirectLine we are done
                _botSession?.Dispose();
                _botSession = null;
            }

            //The bot may deflect in the middle of sending messages. Checking this and
            //returning here allows us to ignore future messages and not process them since
            //we had decided to deflect already
            if (Interlocked.Increment(ref _wasDeflected) > 1)
            {
                // The bot may send an end command more than once, or deflect while messages are
                // still arriving. Only the first deflection changes state to CompletedDeflected.
                return;
            }

            //then go to the deflected state to clean up everything else
            await ChangeState(SessionState.CompletedDeflected);
        }

        public override async Task ConnectionTerminated(bool bySeeker)
        {
            // With an active bot session, a seeker disconnect is treated as a deflection, not a
            // drop, so the bot's result is still recorded. A drop happens only when there is no
            // bot session.
            if (_botSession != null)
            {
                //wait for the bot to tell us to deflect first-- we cannot disconnect an active
                //session at this point because it will drop the bot still

                //for the condition where the user left the chat without an agent answering and
                //the bot can handle the question on its own and is prompting to get additional feedback,
                //we will let the bot end the conversation to ensure we get all data successfully saved to the DB
                await DeflectChat();
                return;
            }

            //no active bot session, the seeker dropped
            await ChangeState(SessionState.Dropped);
        }
    }
}
