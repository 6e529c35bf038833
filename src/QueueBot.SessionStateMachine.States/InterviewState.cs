using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using AdaptiveCards;
using Chime.Enums;
using Chime.Interviews.Runtime;
using Chime.IPC;
using Chime.IPC.Messages;
using Chime.Settings;
using DataLayer;
using DataLayer.DTOs;
using DataLayer.DTOs.Report;
using DataLayer.Eventing;
using log4net;
using Microsoft.Bot.Schema;
using QueueBot.Base;
using QueueBot.Interfaces;
using QueueBot.Teams;

namespace QueueBot.SessionStateMachine.States
{
    /// <summary>
    /// Runs the queue's interview as a series of adaptive cards. Each terminal answer routes to an
    /// agent, transfers to another queue, deflects, or hands the seeker to a DirectLine bot, which
    /// can in turn send slash commands back.
    /// </summary>
    public class InterviewState : ChimeSessionState
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private readonly Interview _interview;

        /// <summary>
        /// Set at the very end of TransferToQueue. After that, timeouts, seeker messages and
        /// termination are ignored because the chat now belongs to another queue.
        /// </summary>
        private bool WasTransferred { get; set; }

        private DirectLineSession _botSession;
        /// <summary>
        /// Once-only guards used through Interlocked.Increment. The first caller sees 1 and
        /// proceeds, and later callers see 2 or more and return. Any nonzero value also stops
        /// ProcessInterviewCommand.
        /// </summary>
        private volatile int _wasDeflected;
        private volatile int _wasRouted;
        private volatile int _wasDropped;

        /// <summary>
        /// Created only when the interview has a positive TimeoutSeconds. When it is null, reset
        /// and stop do nothing.
        /// </summary>
        private System.Timers.Timer? _timeoutTimer;

        public InterviewState(ISession session, ISessionStateMachine stateMachine)
            : base(session, stateMachine, SessionState.InterviewStateEnum)
        {
            // Null when the queue has no interview. EnterAsync then advances straight to the next
            // state.
            _interview = Interview.GetInterviewForQueueFromDB(Queue.ID);
        }

        public override async Task EnterAsync(SessionState? previousState = null)
        {
            if (_interview == null)
            {
                await NextState();
                return;
            }

            await SendCurrentCard();

            if (_interview.TimeoutSeconds > 0)
            {
                // The interval is in milliseconds, so a 30 second timeout gives 30000. With
                // AutoReset false it fires once per Start, and every re-arm is explicit.
                _timeoutTimer = new System.Timers.Timer {
                                    Interval = 1000 * _interview.TimeoutSeconds,
                                    AutoReset = false
                                };
                _timeoutTimer.Elapsed += OnTimeout;
                _timeoutTimer.Start();
            }
        }

        private void ResetTimeoutTimer()
        {
            if (_timeoutTimer == null) return;
            // Stop followed by Start restarts the countdown from the full interval rather than
            // continuing it.
            _timeoutTimer.Stop();
            _timeoutTimer.Start();
        }

        private void StopTimeoutTimer()
        {
            _timeoutTimer?.Stop();
        }

        private void KillTimer()
        {
            if (_timeoutTimer != null)
            {
                // The handler is detached before disposal. After this the timer field is null, so
                // later reset and stop calls do nothing.
                _timeoutTimer.Elapsed -= OnTimeout;
                _timeoutTimer.Dispose();
                _timeoutTimer = null;
            }
        }

        /// <summary>
        /// Timer callbacks arrive on a thread pool thread and can run alongside ReceiveMessage. The
        /// checks below drop a timeout that fires after the state moved on or after a transfer.
        /// </summary>
        private async void OnTimeout(object sender, ElapsedEventArgs e)
        {
            if (_interview == null)
                return;

            if (Session.State != SessionState.InterviewStateEnum)
                return;

            if (WasTransferred)
                return;

            try
            {
                Log.Debug($"Session {Session.SessionID} timeout waiting for response from seeker " +
                          $"after {_interview.TimeoutSeconds} seconds - doing {_interview.TimeoutAction}");
                switch (_interview.TimeoutAction)
                {
                    case InterviewTimeoutAction.Nothing:
                        return;
                    case InterviewTimeoutAction.Repeat:
                        await SendCurrentCard();
                        ResetTimeoutTimer();
                        return;
                    case InterviewTimeoutAction.PickDefault:
                        await PickDefault();
                        return;
                    case InterviewTimeoutAction.Deflect:
                        await DeflectChat();
                        return;
                    case InterviewTimeoutAction.RouteToAgent:
                        await RouteToAgent();
                        return;
                    case InterviewTimeoutAction.Drop:
                        await DropChat();
                        return;
                    default:
                        // Caught just below and logged, since this async void handler has no
                        // awaiting caller.
                        throw new ArgumentOutOfRangeException();
                }
            }
            catch (Exception ex)
            {
                Log.Error($"Session {Session.SessionID} Exception in {nameof(OnTimeout)}: {ex.Message}", ex);
            }
        }

        private async Task DropChat()
        {
            // Only the first drop proceeds. The Timeout reason is stored in seeker data before the
            // state change so the next state can read it.
            if (Interlocked.Increment(ref _wasDropped) > 1)
                return;
            var data = new Dictionary<string, string> {
                { "DeflectionReason", DeflectionReason.Timeout.ToString() }
            };
            Session.UpdateSeekerData(data);
            StopTimeoutTimer();
            await ChangeState(SessionState.SeekerDisconnected);
        }

        private async Task DeflectChat()
        {
            if (Interlocked.Increment(ref _wasDeflected) > 1)
                return;
            var data = new Dictionary<string, string> {
                { "DeflectionReason", DeflectionReason.Timeout.ToString() }
            };
            Session.UpdateSeekerData(data);
            StopTimeoutTimer();
            await ChangeState(SessionState.DeflectStateEnum);
        }

        private async Task PickDefault()
        {
            if (_interview != null)
            {
                InterviewNode node = _interview.Current;
                // Uses the first default choice and sends its 1-based position as the command. A
                // default at index 2 is sent as "3". Without a default the card is simply shown
                // again.
                if (node.Choices.FirstOrDefault(c => c.IsDefault) is { } option)
                {
                    var nThChoice = node.Choices.IndexOf(option) + 1;
                    await ProcessInterviewCommand(nThChoice.ToString());
                }
                else
                {
                    await SendCurrentCard();
                }
            }
        }

        public override async Task ReceiveMessage(MessageReceivedEventArgs e)
        {
            // Messages after a transfer belong to the other queue and are ignored here.
            if (WasTransferred)
            {
                StopTimeoutTimer();
                return;
            }

            await base.ReceiveMessage(e);

            if (_interview == null)
                return;

            try
            {
                // Route message to bot
                if (_botSession != null)
                {
                    // While a bot conversation is active, every message goes to the bot except
                    // "/agent", "/exit" and "/back".
                    if (e.Message == "/agent")
                    {
                        await RouteToAgent();
                        return;
                    }

                    if (e.Message == "/exit" || e.Message == "/back")
                    {
                        await EndBotSessionAndShowPreviousCard();
                        return;
                    }

                    await _botSession.SendMessage(e.Message, e.FormData, e.Attachments);
                    return;
                }

                if (e.HasFormData)
                {
                    UpdateSeekerDataFromFormData(e);
                }

                // An empty text means an adaptive card submit, so the command comes from the form
                // data instead.
                var cmd = string.IsNullOrEmpty(e.Message) ? Interview.GetCommand(e.FormData) : e.Message;
                await ProcessInterviewCommand(cmd);
            }
            catch (Exception ex)
            {
                Log.Error($"Session {Session.SessionID}: Exception in {ex.TargetSite.Name}", ex);
            }
        }

        private async Task EndBotSessionAndShowPreviousCard()
        {
            Log.Debug($"Queue {Queue.QueueName} Session {Session.SessionID}: " +
                      $"Ending conversation with {_botSession?.Bot.BotName}");

            if (_botSession != null)
            {
                try {
                    await _botSession.EndConversation();
                } finally {
                    // Ending a bot conversation this way is recorded as a bot failure even if
                    // EndConversation throws. The session is still disposed and cleared.
                    EngineData.Instance.RecordBotFailure(
                                        Queue.ID,
                                        Session.SessionID,
                                        _botSession.Bot.RegistryId,
                                        _botSession.BotSessionStartedUtc);
                    _botSession.Dispose();
                    _botSession = null;
                }
            }

            if (_interview != null)
            {
                await SendCurrentCard();
                // The countdown restarts once the seeker is looking at a card again.
                ResetTimeoutTimer();
            }
        }

        private async Task SendCurrentCard()
        {
            if (_interview != null)
            {
                AdaptiveCard card = _interview.Current.MakeCard(new SystemVariables2(Session));
                await Session.SendTextToSeeker(string.Empty, new ChimeAttachmentData(card.ToAttachment()));
            }
        }

        private async Task RouteToAgent()
        {
            // Stopped first so a timeout cannot start another outcome while routing is in
            // progress.
            StopTimeoutTimer();

            if (_botSession != null)
            {
                try {
                    await _botSession.EndConversation();
                } finally {
                    EngineData.Instance.RecordBotFailure(
                                        Queue.ID,
                                        Session.SessionID,
                                        _botSession.Bot.RegistryId,
                                        _botSession.BotSessionStartedUtc);
                    _botSession.Dispose();
                    _botSession = null;
                }
            }

            // The guard comes after bot cleanup, so a repeated call still ends any bot session but
            // only the first advances the state. TransferToQueue shares this counter, so only one
            // of routing or transfer ever proceeds.
            if (Interlocked.Increment(ref _wasRouted) > 1)
                return;

            Log.Debug(
                $"Queue {Queue.QueueName} Session {Session.SessionID}: " +
                $"routing conversation to agent");
            await NextState();
        }

        private async void BotSessionSlashCommandReceived(object sender, DirectLineBotSlashCommandEventArgs e)
        {
            try
            {
                // Events from a bot session that has already been replaced or cleared are ignored.
                if (sender is DirectLineSession && sender == _botSession)
                {
                    if (e.Command.IsRouteToAgent(out string? tag))
                    {
                        if (!string.IsNullOrEmpty(tag))
                        {
                            // The bot's tag is added to the seeker's skill tags and pushed to the
                            // dashboard before routing.
                            Seeker.AppendToSkillTags(new List<string> {tag});
                            DashboardData.Instance.SetSessionSeekerDataJson(Session.SessionID, Seeker.SeekerDataJson);
                        }

                        await RouteToAgent();
                    }
                    else if (e.Command == "/back")
                    {
                        await EndBotSessionAndShowPreviousCard();
                    }
                    else if (e.Command.IsEndCommand())
                    {
                        if (_botSession != null)
                        {
                            try {
                                await _botSession.EndConversation();
                                // The end command counts as a bot deflection. It is recorded only
                                // after EndConversation returns. If that throws, the session is
                                // still disposed, but the outer catch is reached and the state
                                // does not change.
                                EngineData.Instance.RecordBotDeflection(
                                    Queue.ID,
                                    Session.SessionID,
                                    _botSession.Bot.RegistryId,
                                    _botSession.BotSessionStartedUtc);
                                Log.Debug(
                                    $"Queue {Queue.QueueName} Session {Session.SessionID}: Deflecting session by bot {_botSession?.Bot?.BotName}");
                                var data = new Dictionary<string, string> {
                                    { "DeflectionReason", DeflectionReason.Bot.ToString() }
                                };
                                Session.UpdateSeekerData(data);
                            } finally {
                                _botSession?.Dispose();
                                _botSession = null;
                            }
                        }

                        // Reached even when no bot session remained.
                        await ChangeState(SessionState.DeflectStateEnum);
                    }
                    else if (e.Command.IsTransferToQueue(out int queueId))
                    {
                        var validQueueIds = QueueData.Instance.GetQueueIds(QueueFilter.Enabled);
                        // Only positive ids of currently enabled queues are accepted.
                        if (queueId > 0 && validQueueIds.Contains(queueId))
                        {
                            await TransferToQueue(queueId);
                        }
                        else
                        {
                            Log.Error(
                                $"Queue {Queue.QueueName} Session {Session.SessionID}: " +
                                $"Invalid transfer-to-queue command received from bot {_botSession?.Bot.BotName} - {e.Command}");
                        }
                    }
                    else
                    {
                        Log.Warn($"Queue {Queue.QueueName} Session {Session.SessionID}: Unknown command received from bot {_botSession?.Bot.BotName} - {e.Command}");
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error($"Queue {Queue.QueueName} Session {Session.SessionID}: Exception in {ex.TargetSite.Name}", ex);
            }
        }

        private async Task TransferToQueue(int transferQueueId)
        {
            try {
                // Shares _wasRouted with RouteToAgent, so a transfer and a route to an agent
                // cannot both run.
                if (Interlocked.Increment(ref _wasRouted) > 1)
                    return;

                StopTimeoutTimer();

                if (_botSession != null)
                {
                    try {
                        await _botSession.EndConversation();
                    } finally {
                        EngineData.Instance.RecordBotFailure(
                                            Queue.ID,
                                            Session.SessionID,
                                            _botSession.Bot.RegistryId,
                                            _botSession.BotSessionStartedUtc);
                        _botSession.Dispose();
                        _botSession = null;
                    }
                }

                Log.Info($"Session {Session.SessionID}: Transferring chat to queue {transferQueueId}");
                var msg = new TransferChatMessage(transferQueueId, Session);
                // The other queue is told first, then the seeker is notified and disconnected, and
                // only then is the transferring state posted and logged.
                IpcSender.SendMessage(msg);
                var sysVars = new SystemVariables2(Session) {
                    TransferTo = QueueData.Instance.GetQueueName(transferQueueId)
                };
                await Session.SendTextResourceToSeeker(TextResourceTypes.TransferResourceType, sysVars);
                await Session.Disconnect(keepAlive: false);

                // Post state change event
                var e = Session.CreateStateChange(SessionState.TransferringStateEnum, State);
                // Posted by hand because this state ends without ChangeState or NextState.
                EventQueue.Instance.PostEvent(e);
                Logger.LogSessionState(SessionState.TransferringStateEnum);

                // Conclude session tracking
                SessionLoggingData.Instance.LogSessionEnd(Session.SessionID);

                // Clear question data for current Session
                SessionLoggingData.Instance.ClearQuestion(ChimeSettings.DB.ClearQuestionAtEnd,
                                                          Session.SessionID,
                                                          Seeker);

                // Set last. If a step above throws, the catch logs it, WasTransferred stays false
                // and _wasRouted stays set.
                WasTransferred = true;
                KillTimer();
            }
            catch (Exception ex)
            {
                Log.Error("Exception in " + ex.TargetSite.Name + ": " + ex.Message, ex);
            }
        }

        private async Task ProcessInterviewCommand(string command)
        {
            // Once any outcome has begun, no further interview commands are processed.
            if (_wasRouted > 0 || _wasDeflected > 0 || _wasDropped > 0)
                return;

            if (_interview == null)
            {
                throw new InvalidOperationException($"{nameof(ProcessInterviewCommand)}: " +
                                                    $"{nameof(_interview)} is null while " +
                                                    $"processing command {command}");
            }

            IInterviewResult result = _interview.Process(command);
            // Every processed result's title is pushed, including automatic continuations.
            Session.InterviewChoiceHistory.Push(result.Title);

            // If user's response has a title and did not come from automatic continuation,
            // send response card (if resource defined for queue).
            if (!string.IsNullOrEmpty(result.Title) && !result.WasAutomatic)
            {
                if (Queue.QueueTextResourceTemplater.HasTextResource(TextResourceTypes.InterviewResponseResourceType))
                {
                    var sysVars = new SystemVariables2(Session) { SelectedOption = result.Title };
                    await Session.SendTextResourceToSeeker(TextResourceTypes.InterviewResponseResourceType, sysVars);
                }
            }

            // If result is a REPEAT result, send repeat resource (if defined).
            if (result is RepeatResult && Queue.QueueTextResourceTemplater.HasTextResource(TextResourceTypes.RepeatResourceType))
            {
                var sysVars = new SystemVariables2(Session);
                await Session.SendTextResourceToSeeker(TextResourceTypes.RepeatResourceType, sysVars);
            }

            // No terminal result, send next card and enter wait state
            if (!result.IsTerminal)
            {
                // The countdown restarts before the next card goes out, so the seeker gets the
                // full timeout for each card.
                ResetTimeoutTimer();
                await SendCurrentCard();

                // Should we automatically continue to the next node?
                if (_interview.Current.ContinueAutomatically)
                {
                    // Pauses 500 ms, then picks option "1" through recursion. The chain keeps
                    // going while the new current node also continues automatically.
                    await Task.Delay(500);
                    await ProcessInterviewCommand("1");
                }

                return;
            }

            switch (result)
            {
                case RouteToQueueResult routeToQueueResult:
                {
                    // A route to this session's own queue means an agent on this queue, not a
                    // transfer.
                    if (routeToQueueResult.QueueId == Session.IMQueue.ID)
                    {
                        await RouteToAgent();
                        return;
                    }

                    // Route to queue if enabled
                    var validQueueIds = QueueData.Instance.GetQueueIds(QueueFilter.Enabled);
                    if (validQueueIds.Contains(routeToQueueResult.QueueId))
                    {
                        await TransferToQueue(routeToQueueResult.QueueId);
                    }
                    else
                    {
                        Log.Error($"Invalid transfer-to-queue command {routeToQueueResult.QueueId}");
                    }

                    break;
                }

                case RouteToTagResult routeToTagResult:
                {
                    Seeker.AppendToSkillTags(new List<string> {routeToTagResult.Tag});
                    DashboardData.Instance.SetSessionSeekerDataJson(Session.SessionID, Seeker.SeekerDataJson);
                    await RouteToAgent();
                    break;
                }

                case DoneResult _:
                {
                    // Update seeker data
                    await DeflectChat();
                    break;
                }

                case RouteToBotResult routeToBot:
                {
                    await InvokeBot(routeToBot);
                    break;
                }

                case QueueOrTagResult queueOrTagResult:
                {
                    // If the target queue cannot take the chat now, the tag is used to route to an
                    // agent on this queue instead.
                    if (IsQueueAvailable(queueOrTagResult.QueueId))
                    {
                        await TransferToQueue(queueOrTagResult.QueueId);
                    }
                    else
                    {
                        Seeker.AppendToSkillTags(new List<string>() {queueOrTagResult.Tag});
                        DashboardData.Instance.SetSessionSeekerDataJson(Session.SessionID, Seeker.SeekerDataJson);
                        await RouteToAgent();
                    } 
                    break;
                }
            }
        }

        /// <summary>
        /// A queue is available only if it is enabled, its availability switch is on, and, when
        /// scheduled, the current time falls within today's interval.
        /// </summary>
        private static bool IsQueueAvailable(int queueId)
        {
            // If queue is no longer enabled, consider unavailable
            if (!QueueData.Instance.GetQueueIds(QueueFilter.Enabled).Contains(queueId))
                return false;

            ScheduleRecord? schedule = EngineData.Instance.GetScheduleForQueue(queueId);

            // Queue is always open, use map
            if (schedule is not { ScheduleMode: ScheduleModes.Scheduled })
            {
                if (QueueAvailabilityMap.GetAvailability(queueId))
                    return true;
                return false;
            }

            // Queue is scheduled, check schedule
            var intervalToday = schedule.ScheduleFor(DateTimeOffset.Now);
            if (intervalToday != null && intervalToday.ContainsTime(DateTime.UtcNow))
            {
                // Queue is open, check queue availability switch
                if (QueueAvailabilityMap.GetAvailability(queueId))
                    return true;
                return false;
            }

            // Queue not open now
            return false;
        }

        private async Task InvokeBot(RouteToBotResult routeToBot)
        {
            StopTimeoutTimer();

            var botId = routeToBot.BotId;
            var bots = AdminData.Instance.GetBots(withPw:true);
            var bot = bots.FirstOrDefault(b => b.BotId == botId);

            if (bot == null)
            {
                Log.Error($"Session {Session.SessionID}: No bot defined for queue " +
                          $"{Queue.QueueName} ({Queue.ID}) with Bot ID {botId}");
                await Session.SendTextToSeeker("Sorry, this option is not available at this time.");
                return;
            }

            // A leftover bot session is ended and recorded as a failure before a new one replaces
            // it.
            if (_botSession != null)
            {
                Log.Warn($"Queue {Queue.QueueName} Session {Session.SessionID}: " +
                          $"_botSession should be null - possible leak!");

                try {
                    await _botSession.EndConversation();
                } finally {
                    EngineData.Instance.RecordBotFailure(
                                        Queue.ID,
                                        Session.SessionID,
                                        _botSession.Bot.RegistryId,
                                        _botSession.BotSessionStartedUtc);
                    _botSession?.Dispose();
                    _botSession = null;
                }
            }

            var botInfo = new BotInfo(bot);

            try
            {
                _botSession = new DirectLineSession(Session, botInfo);
                // Handlers are attached before Start so that commands or socket errors raised
                // during startup are handled.
                _botSession.SlashCommandReceived += BotSessionSlashCommandReceived;
                _botSession.SocketError += BotSessionOnSocketError;
                await _botSession.Start();
                // The seeker's original question becomes the bot's first message.
                await _botSession.SendMessage(Session.Question);
            }
            catch (Exception ex)
            {
                Log.Error($"Session {Session.SessionID} error invoking bot {bot.BotName}", ex);
                await Session.SendTextToSeeker("Sorry, this option is not available at this time.");
                // If the bot cannot be started or reached, the seeker is told and the interview
                // moves to the next state.
                await NextState();
            }
        }

        /// <summary>
        /// An async void event handler, so every exception must be caught here. A socket error
        /// abandons the bot and routes the seeker to an agent.
        /// </summary>
        private async void BotSessionOnSocketError(object sender, Exception e)
        {
            try {
                Log.Error($"Exception in {e.TargetSite!.Name}", e);
                await RouteToAgent();
            } catch (Exception ex) {
                Log.Error($"Exception in {ex.TargetSite!.Name}", ex);
            }
        }

        public override async Task ConnectionTerminated(bool bySeeker)
        {
            StopTimeoutTimer();

            if (WasTransferred)
                return;

            // A seeker leaving during a bot conversation counts as a bot deflection. Without a bot
            // it is a plain seeker disconnect.
            if (_botSession == null)
            {
                await ChangeState(SessionState.SeekerDisconnected);
                return;
            }

            try
            {
                await _botSession.EndConversation();
                EngineData.Instance.RecordBotDeflection(
                    Queue.ID,
                    Session.SessionID,
                     _botSession.Bot.RegistryId,
                    _botSession.BotSessionStartedUtc);
                Log.Debug($"Queue {Queue.QueueName} Session {Session.SessionID}: Deflecting session by bot {_botSession?.Bot?.BotName}");
            }
            finally
            {
                _botSession?.Dispose();
                _botSession = null;
            }

            await ChangeState(SessionState.DeflectStateEnum);
        }
    }
}
