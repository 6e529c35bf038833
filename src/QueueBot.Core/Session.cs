/*
 * Holds one seeker's chat session in a queue and routes its traffic between the connection, the
 * state machine and the expert list. The queue constructor builds the logger, expert list, seeker,
 * waiting-message timer and state machine, but nothing is connected until Start promotes the
 * incoming call into InboundConnection and wires that connection's events to the state machine and
 * the expert list. Until Start has run, and again after a full Disconnect, InboundConnection is
 * null, so SendTextToSeeker logs a warning and returns false. Kill, Timeout and QueueUnavailable
 * share the _endedState guard, so only the first of them changes state. Disconnect raises
 * CallEnded and posts the ended event.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using AdaptiveCards;
using Chime.DirectoryServices;
using Chime.DirectoryServices.GraphApi;
using Chime.Enums;
using Chime.IPC;
using Chime.IPC.Messages;
using Chime.Seeker;
using Chime.Settings;
using Chime.Utils;
using Chime.Utils.ConsoleTables;
using DataLayer;
using DataLayer.DTOs;
using DataLayer.DTOs.Queue;
using DataLayer.Eventing;
using log4net;
using Microsoft.Bot.Schema;
using MimeTypes;
using Newtonsoft.Json;
using QueueBot.Base;
using QueueBot.Interfaces;
using QueueBot.SessionStateMachine;
using QueueBot.Teams;

namespace QueueBot.Core
{
    public class Session : ISession
    {
        /// <summary>
        /// Builds a session with a fixed ID of 111 and a fixed start time. It has no queue, state
        /// machine, logger or connection, so members that reach IMQueue, the state machine or
        /// Logger cannot be used on such an instance.
        /// </summary>
        internal static Session FakeSessionFactory(ISeeker seeker, IExpert expert)
        {
            return new Session(seeker, expert);
        }

        internal static Session FakeSessionFactory(ISeeker seeker)
        {
            return new Session(seeker);
        }

        public Stack<string> InterviewChoiceHistory { get; } = new Stack<string>();

        /// <summary>
        /// Every VirtualAgentType listed here is pre-seeded with false, so reading any of these
        /// four keys through the indexer finds an entry instead of throwing.
        /// </summary>
        public ConcurrentDictionary<VirtualAgentType, bool> StateChangedByVA { get; } = new ConcurrentDictionary<VirtualAgentType, bool> { [VirtualAgentType.TextEntry] = false, [VirtualAgentType.AudioEntry] = false, [VirtualAgentType.TextAndHearFeedback] = false, [VirtualAgentType.TextAndSeeFeedback] = false };

        /// <summary>
        /// An empty value doubles as "no meeting yet": CreateOnlineMeeting only creates a meeting
        /// while this is empty, and resets it to empty on failure so a later call can try again.
        /// </summary>
        public string ConferenceUri { get; private set; } = string.Empty;

        public HashSet<IExpert> PromptedAgents { get; } = new HashSet<IExpert>();

        private static readonly ILog Log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Only the queue constructor assigns the state machine and the incoming call. In sessions
        /// built by FakeSessionFactory they stay null.
        /// </summary>
        private readonly ISessionStateMachine _stateMachine;
        private readonly IIncomingChatConnection _inboundCall;
        /// <summary>
        /// The one-argument FakeSessionFactory leaves this list null, so Expert and Disconnect
        /// cannot be used on that instance.
        /// </summary>
        private readonly SessionExpertList _experts;

        /// <summary>
        /// Unlike Start, these timers have no logging callback, and their start time is fixed to
        /// SessionStartedUtc.
        /// </summary>
        private Session(ISeeker seeker, IExpert expert)
        {
            Seeker = seeker;
            SessionID = 111;
            SessionStartedUtc = new DateTime(2016, 1, 1, 9, 0, 0);
            _experts = new SessionExpertList(this)
            {
                Expert = expert
            };
            WaitTime = new SessionTimer(SessionID, () => SessionStartedUtc);
            ConnectedTime = new SessionTimer(SessionID, () => SessionStartedUtc);
        }


        private Session(ISeeker seeker)
        {
            Seeker = seeker;
            SessionID = 111;
            SessionStartedUtc = new DateTime(2016, 1, 1, 9, 0, 0);
            WaitTime = new SessionTimer(SessionID, () => SessionStartedUtc);
            ConnectedTime = new SessionTimer(SessionID, () => SessionStartedUtc);
        }

        /// <summary>
        /// StatMachine for the session.  Drives the states of sessions for bot and agents.
        /// </summary>
        public ISessionStateMachine StateMachine => _stateMachine;

        /// <summary>
        /// Reference to the queue in the application.
        /// </summary>
        public IIMQueue IMQueue { get; }

        /// <summary>
        /// The queue ID associated with this session.
        /// </summary>
        public int QueueID => IMQueue.ID;

        /// <summary>
        /// Logs entries in the database.
        /// </summary>
        public ISessionLogger Logger { get; }

        /// <summary>
        /// Lock to stop multiple browser clients doing pickups and trying to make changes to 'Experts' simultaneously.
        /// </summary>
        public SemaphoreSlim PickLock { get; }

        /// <summary>
        /// The instance of IInboundConnection connection object to handle
        /// sending, receiving and logging Instant Messages between the user and the call taker (call_taker).
        /// </summary>
        public IInboundConnection InboundConnection { get; private set; }

        /// <summary>
        /// State of the session object.  Determines the code path.  Could be in the middle of questions, could be waiting
        /// for an agent, or could have connected and transfered the user.  Endeed, ended due to user abandonment, error, etc.
        /// </summary>
        public SessionState State => _stateMachine.CurrentState.State;

        /// <summary>
        /// Previous state of the session.  Can be used during the Ended state to determine why the session ended.
        /// </summary>
        public SessionState PreviousState => _stateMachine.GetPreviousState();

        /// <summary>
        /// DB-assigned session id.  Used for logging when the session ends.
        /// </summary>
        public int SessionID { get; set; }

        public int RerouteCount { get; set; }

        /// <summary>
        /// Reference to the user.
        /// </summary>
        public ISeeker Seeker { get; }

        /// <summary>
        /// Support expert to which the user gets transferred.
        /// </summary>
        public IExpert Expert => _experts.Expert;

        /// <summary>
        /// Exposes the same list object that backs Expert, so changes made through either are seen
        /// by both.
        /// </summary>
        public ISessionExpertList SessionExperts => _experts;

        /// <summary>
        /// While StartedRoutingAt is null both operands are "now", so the result is about zero. If
        /// routing started at 10:00:00 and it is now 10:00:30, the result is 30 seconds.
        /// </summary>
        public TimeSpan RoutingTime => DateTime.UtcNow - (StartedRoutingAt ?? DateTime.UtcNow);

        public DateTime SessionStartedUtc { get; }

        public DateTime? StartedRoutingAt { get; set; }

        public DateTime? ConnectedAt { get; set; }

        public SessionTimer WaitTime { get; private set; }

        public SessionTimer ConnectedTime { get; private set; }
        public string Question => Seeker.Question;
        public string SessionGuid { get; }

        /// <summary>
        /// Starts from the queue's SendChatTranscriptToSeeker setting and is passed into
        /// SessionEndedEventArgs when Disconnect ends the session.
        /// </summary>
        public bool ChatTranscriptRequested { get; set; }

        /// <summary>
        /// Set in ConnectSeeker, and only when the promoted connection is a TeamsInboundConnection.
        /// For any other connection type it stays null.
        /// </summary>
        public ChatID ChatID { get; private set; }

        public event EventHandler<SessionEndedEventArgs> CallEnded;

        /// <summary>
        /// Handlers run on the thread pool and the task is not awaited, so Disconnect does not wait
        /// for subscribers. A handler exception is logged here instead of reaching the caller.
        /// </summary>
        private void OnSessionEnded(SessionEndedEventArgs e)
        {
            Task.Run(() =>
            {
                try
                {
                    CallEnded?.Invoke(this, e);
                }
                catch (Exception ex)
                {
                    Log.Error($"Session {SessionID}: Exception in {ex.TargetSite.Name}", ex);
                }
            });
        }

        public SipUri Endpoint { get; }

        public IWaitingMessageTimer WaitingMessageTimer { get; }

        /// <summary>
        /// Creates a meeting only when ADHelper.Get() returns an ADHelperGraph. With any other
        /// helper the method does nothing and ConferenceUri stays empty.
        /// </summary>
        public async Task CreateOnlineMeeting()
        {
            if (!string.IsNullOrEmpty(ConferenceUri))
            {
                Log.Warn($"Session {SessionID}: Already created online meeting with join URL: {ConferenceUri}");
                return;
            }
            try
            {
                if (ADHelper.Get() is ADHelperGraph graphAPI)
                {
                    var uri = await graphAPI.CreateMeetingGetJoinUrl();
                    Log.Info($"Session {SessionID}: Created online meeting with join URL: {uri}");
                    ConferenceUri = uri;
                }
            }
            catch (Exception e)
            {
                Log.Error($"Session {SessionID}: Failed to create online meeting\r\n" + $"Exception in {e.TargetSite.Name}: {e.Message}", e);
                ConferenceUri = string.Empty;
            }
        }

        /// <summary>
        /// Initializes everything knowable about this session into the session object, including creating how the bot will
        /// talk, session state sequence, and generally prepare it to take on interacting with the user.
        /// THE CONNECTION TO THE SEEKER HAPPENS LATER IN THE ConnectSeeker METHOD OF THE OBJECT
        /// WE JUST INITIALIZE THINGS HERE, ESPECIALLY THE STATEMACHINE WHICH CONTROLS HOW OUR BOT BEHAVES.
        /// </summary>
        /// <param name="seekerID">
        /// The SIP URI of the user
        /// </param>
        /// <param name="inboundCall">
        /// The object representing the call provided by the library to respond to.
        /// </param>
        internal Session(string seekerID, IIncomingChatConnection inboundCall, IIMQueue queue)
        {
            // Initial and maximum count are both 1, so at most one holder can be inside the pickup
            // section at a time.
            PickLock = new SemaphoreSlim(1, 1);
            Logger = new SessionLogger(this);
            // The queue's handler is passed in so the expert list can report changes in how many
            // seekers an expert is handling.
            _experts = new SessionExpertList(this, queue.OnExpertConcurrentSeekersChanged);
            // This is an indexer lookup, so the incoming call's seeker data is expected to contain
            // an "entryPoint" entry.
            Endpoint = (SipUri)inboundCall.SeekerData["entryPoint"];
            SessionGuid = inboundCall.ChatSessionGuid;
            _inboundCall = inboundCall;
            // IMQueue must be assigned before LogSeekerData, which reads IMQueue.QueueName, and
            // before ShowRoutingTagMenu.
            IMQueue = queue;
            SessionStartedUtc = DateTime.UtcNow;
            // SessionID has not been assigned in this constructor, so this log header shows its
            // default of 0.
            LogSeekerData(seekerID, inboundCall.SeekerData);
            // The seeker must exist before ShowRoutingTagMenu, which reads its web flag and skill
            // tags.
            Seeker = SeekerFactory.CreateSeeker(seekerID, inboundCall.SeekerData);

            ChatTranscriptRequested = queue.SendChatTranscriptToSeeker;

            WaitingMessageTimer = new WaitingMessageTimer(this);
            bool showRoutingTagMenu = ShowRoutingTagMenu();
            // The state machine is constructed last, after Seeker, IMQueue and the waiting-message
            // timer are assigned on this instance.
            _stateMachine = new SessionStateMachine.SessionStateMachine(this, showRoutingTagMenu);
        }

        /// <summary>
        /// Picks the web-client or Lync-client flag from the queue's settings, then keeps it only
        /// if the seeker brought no skill tags. For example, a web seeker with the web flag on but
        /// two tags gets false.
        /// </summary>
        private bool ShowRoutingTagMenu()
        {
            bool show = Seeker.IsWebSeeker ? IMQueue.RoutingTagMenuSettings.ShowRoutingTagMenuWebClient : IMQueue.RoutingTagMenuSettings.ShowRoutingTagMenuLyncClient;
            show &= Seeker.SkillTags.Count == 0;
            return show;
        }

        /// <summary>
        /// Writes every key/value pair of the seeker data as a two-column table at debug level.
        /// </summary>
        private void LogSeekerData(string seekerID, IReadOnlyDictionary<string, string> seekerData)
        {
            StringBuilder sb = new StringBuilder($"\nSession {SessionID}: Seeker Data for seeker {seekerID} in queue {IMQueue.QueueName}\n");

            var consoleTable = new ConsoleTable("Key", "Value");
            foreach (var data in seekerData)
            {
                consoleTable.AddRow(data.Key, data.Value);
            }

            sb.AppendLine(consoleTable.ToMinimalString());

            Log.Debug(sb.ToString());
        }

        /// <summary>
        /// Falls back to the current time while the timestamp is unset, so a timer built on it
        /// reads about zero until StartedRoutingAt or ConnectedAt is filled in.
        /// </summary>
        private DateTime ActualStartedRoutingAt => StartedRoutingAt ?? DateTime.UtcNow;
        private DateTime ActualConnectedAt => ConnectedAt ?? DateTime.UtcNow;

        /// <summary>
        /// Handlers are attached before Establish is awaited, so events raised while the connection
        /// is being established already reach this session. On failure the Killed state is logged
        /// and the exception is rethrown to Start. Outages are only sent after a successful
        /// connect.
        /// </summary>
        private async Task ConnectSeeker(IIncomingChatConnection inboundCall)
        {
            /* At this point we assume the session is ready for the user, and that the queue is online.  We have completed
             the user interview. */

            /******************************************************************************************************************
            THE LONG BIT - CONNECTING THE CALLING USER TO THE BOT
            All methods that get here have a completed question sequence, they've all finished talking to the queue
            interface (InACall, WebACall, bash, etc) and the outbound "transfer" class is ready to process the call.....
            NOTHING HAS HAPPENED SO FAR - now we actually connect to the user and start the ball rolling!
            *******************************************************************************************************************/
            try
            {
                InboundConnection = inboundCall.Promote(this);
                ChatID = (InboundConnection as TeamsInboundConnection)?.ChatID;
                InboundConnection.ConnectionTerminated += ConnectionTerminated;
                InboundConnection.MessageReceived       += MessageReceived;
                InboundConnection.ExpertJoined          += ExpertJoined;
                InboundConnection.ExpertLeft            += RemoveExpert;
                await InboundConnection.Establish();
            }
            catch (Exception ex)
            {
                Log.Error($"{IMQueue.QueueName}: Session {SessionID}:  Unable to connect seeker {Seeker.SipUri}", ex);
                Logger.LogSessionState(SessionState.Killed);
                throw;
            }

            Log.Info($"Session {SessionID}: Queue {IMQueue.QueueName} is {(IMQueue.Online ? "online" : "offline")}");

            await SendActiveOutages();
        }

        /// <summary>
        /// Replaces the constructor's timers with ones whose start time is looked up each time they
        /// are read, so routing and connected time are measured from timestamps that are set later.
        /// The wait and connected logging callbacks are attached at this point.
        /// </summary>
        public async Task Start()
        {
            Logger.LogSessionStart();
            WaitTime = new SessionTimer(SessionID, () => ActualStartedRoutingAt, SessionLoggingData.Instance.LogWaitTime);
            ConnectedTime = new SessionTimer(SessionID, () => ActualConnectedAt, SessionLoggingData.Instance.LogConnectedTime);
            await ConnectSeeker(_inboundCall);
        }

        /// <summary>
        /// Enters the current state with a null argument. This is a separate call from Start, so it
        /// does not connect the seeker.
        /// </summary>
        public Task KickOffSession()
        {
            return _stateMachine.CurrentState.EnterAsync(null);
        }

        /// <summary>
        /// Each active outage for the queue goes out as its own card message. The sends are started
        /// together and awaited with WhenAll, so no order among them is enforced. An empty list
        /// completes at once.
        /// </summary>
        private async Task SendActiveOutages()
        {
            var outages = OutageData.Instance.GetActiveOutagesInQueue(QueueID);

            await Task.WhenAll(outages.Select(async outage =>
            {
                await SendTextToSeeker(String.Empty, new ChimeAttachmentData(new[] { outage.ToCard().ToAttachment() }));
            }));

        }

        /// <summary>
        /// Passes false as the second argument, whereas ConnectExpertWithSeeker passes true for its
        /// own change to Connected.
        /// </summary>
        public Task ChangeState(SessionState newState)
        {
            return _stateMachine.ChangeState(newState, false);
        }

        /// <summary>
        /// If the rendered resource text is empty, nothing is sent, even if attachments exist.
        /// Errors thrown while generating or rendering the text are logged and a completed task is
        /// returned.
        /// </summary>
        public Task SendTextResourceToSeeker(TextResourceTypes type, ISystemVariables sysVars, ChatID[] skipUsers)
        {
            try
            {
                var textResource = IMQueue.QueueTextResourceTemplater.GenerateTextResource(type, sysVars);
                if (string.IsNullOrEmpty(textResource.Text))
                {
                    return Task.CompletedTask;
                }

                var renderedResource = new RenderedTextResource(textResource, SessionID);
                return SendTextToSeeker(renderedResource.Text, new ChimeAttachmentData(renderedResource.Attachments),
                    skipUsers);
            }
            catch (Exception e)
            {
                Log.Error($"Session {SessionID}: {e.Message}", e);
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Follows the same empty-text and error rules as SendTextResourceToSeeker, but sends to
        /// agents and has no users to skip.
        /// </summary>
        public Task SendTextResourceToAgent(TextResourceTypes type, ISystemVariables sysVars)
        {
            try
            {
                var textResource = IMQueue.QueueTextResourceTemplater.GenerateTextResource(type, sysVars);
                if (string.IsNullOrEmpty(textResource.Text))
                {
                    return Task.CompletedTask;
                }

                var renderedResource = new RenderedTextResource(textResource, SessionID);
                return SendTextToAgent(renderedResource.Text, new ChimeAttachmentData(renderedResource.Attachments));
            }
            catch (Exception e)
            {
                Log.Error($"Session {SessionID}: {e.Message}", e);
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// The waiting-message timer is stopped before any check, so it stays stopped even when
        /// this returns false. A non-Teams connection, including a null one before Start, throws
        /// instead of returning false. A failed state change is logged and reported as false.
        /// </summary>
        public async Task<bool> ConnectExpertWithSeeker()
        {
            WaitingMessageTimer.Stop();

            if (!_stateMachine.CurrentState.CanConnectSeekerWithExpert)
            {
                return false;
            }

            if (!(InboundConnection is TeamsInboundConnection))
            {
                throw new NotSupportedException("Only Teams connections can connect an expert with a seeker.");
            }

            {
                try
                {
                    await _stateMachine.ChangeState(SessionState.Connected, true);
                    return true;
                }
                catch( Exception e )
                {
                    Log.Error($"Session {SessionID}: Exception in {e.TargetSite.Name}", e);
                    return false;
                }
            }
        }

        /// <summary>
        /// Holds the state of whichever of Kill, Timeout or QueueUnavailable ran first. Later calls
        /// to any of them log a warning and do nothing. Nothing shown here resets it.
        /// </summary>
        private SessionState? _endedState;

        public Task Kill()
        {
            if (_endedState.HasValue)
            {
                Log.Warn($"{nameof(Kill)}: Session {SessionID} is already ended with state {_endedState}");
                return Task.CompletedTask;
            }

            _endedState = SessionState.Killed;

            Log.Warn($"Killing session with GUID {SessionGuid} SessionID = {SessionID}");
            return _stateMachine.ChangeState(SessionState.Killed, false);
        }

        public Task Timeout()
        {
            if (_endedState.HasValue)
            {
                Log.Warn($"{nameof(Timeout)}: Session {SessionID} is already ended with state {_endedState}");
                return Task.CompletedTask;
            }

            _endedState = SessionState.TimedOut;

            Log.Warn($"Timeout session with GUID {SessionGuid} SessionID = {SessionID}");
            return _stateMachine.ChangeState(SessionState.TimedOut, false);
        }

        public Task QueueUnavailable()
        {
            if (_endedState.HasValue)
            {
                Log.Warn($"{nameof(QueueUnavailable)}: Session {SessionID} is already ended with state {_endedState}");
                return Task.CompletedTask;
            }

            _endedState = SessionState.QueueUnavailable;
            Log.Warn($"Queue is unavailable for session with GUID {SessionGuid} SessionID = {SessionID}");
            return _stateMachine.ChangeState(SessionState.QueueUnavailable, false);
        }

        /* Event fired when a message is received from the user. Pass it to the state machine to
         let the current state class decide what to do with it. */
        private async void MessageReceived(object sender, MessageReceivedEventArgs e)
        {
            try
            {
                await _stateMachine.CurrentState.ReceiveMessage(e);
            }
            catch (Exception ex)
            {
                Log.Error($"Session {SessionID}: Exception in {ex.TargetSite.Name}", ex);
            }
        }

        /// <summary>
        /// Also called directly by RemoveExpert, so the loss of the last expert and the closing of
        /// the connection reach the current state through the same path.
        /// </summary>
        private async void ConnectionTerminated(object sender, ConnectionTerminatedEventArgs e)
        {
            try
            {
                await _stateMachine.CurrentState.ConnectionTerminated(e.SeekerInitiated);
            }
            catch( Exception ex )
            {
                Log.Error($"Session {SessionID}: Exception in {ex.TargetSite.Name}", ex);
            }
        }

        /// <summary>
        /// Only allowed in the Connected state. The body is sent first and the control text after
        /// it. If the reply lookup or either send throws, the error is logged and nothing more is
        /// sent.
        /// </summary>
        public async Task SendStandardReply(int replyId)
        {
            if (State == SessionState.Connected)
            {
                try
                {
                    var sr = QueueData.Instance.GetStandardReply(replyId);

                    await SendStandardReplyBody(sr);
                    await SendControlText(sr);
                }
                catch (Exception e)
                {
                    Log.Error($"Session {SessionID}:  Exception in {e.TargetSite.Name}", e);
                }
            }
            else
            {
                Log.Warn($"Session {SessionID}: Cannot send standard replies in state: {State}");
            }
        }

        /// <summary>
        /// The meeting is created before template replacement so that a body containing the
        /// ConferenceUri placeholder can be filled with the join URL. Type 1 bodies are parsed as
        /// Adaptive Card JSON, and a card with any parse warnings is logged but not sent. Other
        /// bodies are sent as plain text, and are skipped when the replaced text is empty.
        /// </summary>
        private async Task SendStandardReplyBody(QueueStandardReply sr)
        {
            if (sr.body.Contains("@Model.ConferenceUri"))
            {
                await CreateOnlineMeeting();
            }

            if (sr.type == 1)
            {
                var cardResult = AdaptiveCard.FromJson(IMQueue.QueueTextResourceTemplater.SysTextVariableReplacement(sr.body, new SystemVariables2(this)));
                
                if (cardResult.Warnings.Any())
                {
                    Log.Warn($"Session {SessionID}: " + cardResult.Warnings.Aggregate(string.Empty, (s, warning) => $"{s}{warning.Code}: {warning.Message}\r\n"));
                }
                else
                {
                    await SendTextToSeeker(String.Empty, new ChimeAttachmentData(new[] { cardResult.Card.ToAttachment() }));
                }
            }
            else
            {
                var msg = IMQueue.QueueTextResourceTemplater.SysTextVariableReplacement(sr.body, new SystemVariables2(this));
                if (!string.IsNullOrEmpty(msg))
                {
                    await SendTextToSeeker(msg);
                }
            }
        }

        /// <summary>
        /// Accepts the Connected, ReturningSession and Bot states. Only body is set on the reply,
        /// so its type takes QueueStandardReply's default. A negative replyId skips the stored
        /// control text, so -1 sends the custom body alone.
        /// </summary>
        public async Task SendCustomStandardReply(string replyText, int replyId)
        {
            if (State == SessionState.Connected || State == SessionState.ReturningSession || State == SessionState.Bot)
            {
                try
                {
                    QueueStandardReply sr = new QueueStandardReply()
                    {
                        body = replyText
                    };

                    await SendStandardReplyBody(sr);

                    if (replyId >= 0)
                    {
                        var replyFromDb = QueueData.Instance.GetStandardReply(replyId); 
                        await SendControlText(replyFromDb);
                    }
                }
                catch (Exception e)
                {
                    Log.Error($"Session {SessionID}: Exception in {e.TargetSite.Name}", e);
                }
            }
            else
            {
                Log.Warn($"Session {SessionID}: Cannot send standard replies in state: {State}");
            }
        }

        /// <summary>
        /// The control text depends on the seeker and is skipped when it comes back empty.
        /// </summary>
        private async Task SendControlText(QueueStandardReply sr)
        {
            string controlText = sr.GetControlText(Seeker);
            if (!string.IsNullOrEmpty(controlText))
            {
                await SendTextToSeeker(controlText);
            }
        }

        /// <summary>
        /// The download link is built from the web server's preferred scheme, its FQDN and the file
        /// ID. The MIME type comes from the file name's extension. The chat text is the
        /// FileTransfer resource followed by ": sent " and the name, for example "...: sent a.pdf".
        /// </summary>
        public async Task SendFileToSeeker(string fileName, string fileID)
        {
            try
            {
                string fileUri = ChimeSettings.WebServer.PreferredUriScheme +
                                 ChimeSettings.WebServer.GetFQDN() +
                                 "/Chime/Utility/GetSessionFile?fileID=" + fileID;
                Attachment attach = new Attachment(MimeTypeMap.GetMimeType(Path.GetExtension(fileName)), fileUri,
                    null, fileName);

                //Log a human readable string in the chat for people watching
                string chatText = IMQueue.QueueTextResourceTemplater.GenerateTextResource(TextResourceTypes.FileTransfer,
                    new SystemVariables2(this)).Text + ": sent " + fileName;
                await SendTextToSeeker(chatText, new ChimeAttachmentData(new[] { attach }));
            }
            catch (Exception ex)
            {
                Log.Error($"Session {SessionID}: Exception in {ex.TargetSite.Name}", ex);
            }
        }

        /// <summary>
        /// Returns false when there is no connection or the send throws. Otherwise it returns the
        /// connection's own result. The message is logged as a System message after the send, even
        /// when the send reports failure.
        /// </summary>
        public async Task<bool> SendTextToSeeker(string textBody, ChimeAttachmentData attachments = null, ChatID[] skipUsers = null)
        {
            if (InboundConnection == null)
            {
                Log.Warn($"\nQueue {IMQueue.QueueName} Session {SessionID}: Cannot send message\n\t_inboundConnection==null\n\tMessage: {textBody}");
                return false;
            }

            var localName = InboundConnection.LocalUri;

            try
            {
                var msg = new MessageReceivedEventArgs(
                    textBody,
                    localName,
                    MessageSenderType.System,
                    QueueID,
                    SessionID
                    );

                var success = await InboundConnection.SendMessage(textBody, attachments, skipUsers);

                await LogMessage(textBody, attachments, msg);

                return success;
            }
            catch (Exception ex)
            {
                Log.Error($"Session {SessionID}: Exception in {ex.TargetSite.Name}", ex);
                return false;
            }

        }

        /// <summary>
        /// Does nothing when there is no connection. A null attachment set is replaced with an
        /// empty one before sending.
        /// </summary>
        public async Task SendTextToAgent(string im, ChimeAttachmentData attachments = null)
        {
            try
            {
                if (InboundConnection != null)
                {
                    await InboundConnection.SendMessageToAgents(im, attachments ?? new ChimeAttachmentData(Array.Empty<Attachment>()));
                }
            }
            catch (Exception ex)
            {
                Log.Error("Exception in " + ex.TargetSite.Name + ": " + ex.Message, ex);
            }
        }
        #region Logging

        /// <summary>
        /// Logs the text once when it is non-empty, then one more entry per attachment, reusing the
        /// same event args with Message overwritten. Text plus two cards gives three entries. A
        /// failure on one attachment is logged and the loop moves on to the next.
        /// </summary>
        private async Task LogMessage(string textBody, ChimeAttachmentData attachments, MessageReceivedEventArgs msg)
        {
            if (!string.IsNullOrEmpty(textBody))
            {
                Logger.LogExpertMessage(msg);
            }

            if (attachments != null && attachments.HasAttachments)
            {
                foreach (var attachment in attachments.Attachments)
                {
                    try
                    {
                        msg.Message = await ConvertAttachmentForLogging(attachment, textBody);
                        Logger.LogExpertMessage(msg);
                    }
                    catch (Exception ex)
                    {
                        Log.Error($"Session {SessionID}: Error deserializing attachment: {ex.Message}\r\n" +
                                    $"{attachment.ContentType}\r\n" +
                                    $"{JsonConvert.SerializeObject(attachment, Formatting.Indented)}", ex);
                    }
                }
            }
        }

        /// <summary>
        /// Hero cards and Adaptive Cards are accepted either as typed objects or as JSON text in
        /// Content. Any other type gets a fallback card with the text and an open-link button. That
        /// card is also sent into the chat when a connection exists, so this path has an effect
        /// beyond logging. An invalid ContentUrl makes the Uri constructor throw, and that
        /// exception is caught in LogMessage.
        /// </summary>
        private async Task<string> ConvertAttachmentForLogging(Attachment attachment, string textBody)
        {
            switch (attachment.ContentType)
            {
                case HeroCard.ContentType:
                    {
                        var heroCard = attachment.Content as HeroCard ??
                                       JsonConvert.DeserializeObject<HeroCard>(attachment.Content.ToString());
                        return DataLayer.MessageUtilities.ConvertHeroCardToAdaptiveCardJson(heroCard);
                    }
                case AdaptiveCard.ContentType:
                    {
                        var card = attachment.Content is AdaptiveCard c ? c :
                            (AdaptiveCard.FromJson(attachment.Content.ToString()).Card);
                        return card.ToJson();
                    }
                default:
                    {
                        Log.Warn($"Session {SessionID}: Unhandled message attachment type: \r\n" +
                                 JsonConvert.SerializeObject(attachment, Formatting.Indented));

                        //Send a generic attachment download card so the expert can see it
                        var card = new AdaptiveCard(ChimeSettings.Engine.AdaptiveCardVersion);
                        if (!string.IsNullOrEmpty(textBody))
                        {
                            card.Body.Add(new AdaptiveTextBlock(textBody) { Wrap = true });
                            // The text now lives inside the card, so the fallback message is sent
                            // with null text to avoid showing it twice.
                            textBody = null;
                        }

                        card.Actions.Add(new AdaptiveOpenUrlAction
                        {
                            Title = attachment.Name,
                            Url = new Uri(attachment.ContentUrl)
                        });
                        var adaptiveAttachment = card.ToAttachment();

                        if (InboundConnection != null)
                        {
                            Log.Warn($"Sending fallback attachment download card for " + attachment.Name + " - " +
                                     attachment.ContentUrl);
                            await InboundConnection.SendMessage(textBody,
                                new ChimeAttachmentData(new[] { adaptiveAttachment }));
                        }

                        return card.ToJson();
                    }
            }
        }

        #endregion

        /// <summary>
        /// Get's the prior session state in order to record it.
        /// </summary>
        /// <returns></returns>
        public PreviousSessionState GetPreviousSessionState()
        {
            // Converts the state machine's previous state into the PreviousSessionState type.
            return SessionStateMachine.ChimeSessionState.MapToExtensionLibraryPreviousSessionState(_stateMachine.GetPreviousState());
        }

        /// <summary>
        /// Experts are always disconnected first. Unless keepAlive is set, the ended event carries
        /// the wait and connected times as measured at this moment and is both raised and posted.
        /// The connection reference is dropped only when keepAlive is false, after which sends
        /// return false. Conversation activities for this session ID are cleared even when an error
        /// occurs.
        /// </summary>
        public async Task Disconnect(bool keepAlive = false)
        {
            try
            {
                Log.Debug($"\nQueue {IMQueue.QueueName} Session {SessionID}: Disconnect\n");

                _experts.DisconnectExperts();

                if (!keepAlive)
                {
                    var e = new SessionEndedEventArgs(SessionID, SessionGuid, QueueID, SessionStartedUtc, WaitTime.Elapsed(), ConnectedTime.Elapsed(), State, Seeker, ChatTranscriptRequested);
                    OnSessionEnded(e);
                    EventQueue.Instance.PostEvent(e);
                }
                if (InboundConnection != null)
                {
                    await InboundConnection.Disconnect(keepAlive);
                    if (!keepAlive)
                    {
                        InboundConnection = null;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error($"Session {SessionID}: Exception in {ex.TargetSite.Name}", ex);
            }
            finally
            {
                ConversationSink.Instance.ClearActivitiesForSessionId(SessionID);
            }
        }

        /// <summary>
        /// The seeker merges the new data first, so the dashboard stores the JSON that already
        /// includes it.
        /// </summary>
        public void UpdateSeekerData(Dictionary<string, string> seekerData)
        {
            Seeker.UpdateSeekerData(seekerData);
            DashboardData.Instance.SetSessionSeekerDataJson(SessionID, Seeker.SeekerDataJson);
        }

        private void ExpertJoined(object sender, ExpertJoinedEventArgs e)
        {
            _experts.AddExpert(e.ExpertURI, e.Reason);
        }

        /// <summary>
        /// The expert list decides whether the removal ends the conversation. When it returns event
        /// args, they are fed through the same handler as a closed connection.
        /// </summary>
        private void RemoveExpert(object sender, ExpertLeftEventArgs e)
        {
            var connectionTerminatedEventArgs = _experts.RemoveExpert(e.ExpertUri);
            if (connectionTerminatedEventArgs != null)
            {
                ConnectionTerminated(this, connectionTerminatedEventArgs);
            }
        }

        /// <summary>
        /// The queue name is looked up only for the log line. The transfer itself is handed off as
        /// an IPC message, and this session's state is not changed here. Errors are logged and not
        /// rethrown.
        /// </summary>
        public void RolloverTo(int queueID)
        {
            try
            {
                var rolloverQueueName = QueueData.Instance.GetQueueName(queueID);
                Log.Info($"Rolling over session {SessionID} in queue {IMQueue.QueueName} to queue {rolloverQueueName}({queueID})");
                IpcSender.SendMessage(new TransferChatMessage(queueID, this));
            }
            catch (Exception ex)
            {
                Log.Error($"Session {SessionID}: Exception in {ex.TargetSite.Name}", ex);
            }
        }

        /// <summary>
        /// Times are rounded to whole seconds with Math.Round's default to-even rule: 12.6 s
        /// becomes 13 and 12.5 s becomes 12. AgentName is null when there is no current expert.
        /// </summary>
        public SessionStateChangedEventArgs CreateStateChange(SessionState current, SessionState previous)
        {
            return new SessionStateChangedEventArgs(current, previous, SessionGuid, QueueID, ChatID.ToString())
            {
                Endpoint = Endpoint,
                SessionID = SessionID,
                AgentName = Expert?.ExpertDN,
                WaitTimeSeconds = (int)Math.Round(WaitTime.Elapsed().TotalSeconds),
                ConnectedTimeSeconds = (int)Math.Round(ConnectedTime.Elapsed().TotalSeconds)
            };
        }
    }
}
