/*
 * Hosts one queue in its own process. Main reads a queue ID and an optional settings file name,
 * and takes a named semaphore so that only one process per queue ID can run. It then builds the
 * instance, starts it, and idles while Running is true. The constructor loads settings, fills the
 * log4net context, points the file appenders at per-queue files, opens a pipe IPC client, and ties
 * its own lifetime to the parent process. Start creates the queue, binds queue events outward to
 * the IPC client and IPC commands inward to handler methods, and reports the result over IPC.
 * Every exit path goes through Terminate, which releases the semaphore and ends the process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Chime.Enums;
using Chime.IPC;
using Chime.IPC.Commands;
using Chime.IPC.Messages;
using Chime.Settings;
using Chime.Utils;
using Chime.Utils.ConsoleTables;
using DataLayer;
using DataLayer.DTOs;
using DataLayer.DTOs.Alert;
using DataLayer.DTOs.Health;
using DataLayer.DTOs.Queue;
using DataLayer.Eventing;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Util;
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.Bot.Schema;
using QueueBot.Base;
using QueueBot.Core;
using QueueBot.Interfaces;
using QueueBot.SessionStateMachine;
using QueueBot.Teams;
using Activity = Microsoft.Bot.Schema.Activity;

namespace LyncOnlineQueue
{
    #region LyncOnlineQueue

    /// <summary>
    /// Holds one queue per process. Instance state is reached from IPC and queue event threads,
    /// while the static members are shared with Main and Terminate.
    /// </summary>
    public class LyncOnlineQueue
    {

        /// <summary>
        /// Assigned only after queue.Start has completed in Start. The IPC client starts before the
        /// queue exists and stays up after a failed start, so the handlers check this field for
        /// null before using it.
        /// </summary>
        private IIMQueue _queue;
        /// <summary>
        /// Class-wide logger. Its output carries the global context properties set in the
        /// constructor.
        /// </summary>
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private readonly int _queueId;
        private readonly string _configFileName;
        /// <summary>
        /// Pipe client created in the constructor. Start must start it before the queue is created
        /// and started, and it is stopped only just before Terminate.
        /// </summary>
        private readonly IpcClientBase _client;
        /// <summary>
        /// Main polls this flag once a second. Start sets it true only after a successful queue
        /// start, and Terminate clears it.
        /// </summary>
        private static bool Running { get; set; }
        /// <summary>
        /// System-wide named semaphore with a single slot. Because the queue ID is part of its
        /// name, processes for different queues do not block each other.
        /// </summary>
        private static Semaphore _singleInstance;
        /// <summary>
        /// True only when this process took the semaphore slot, so Terminate releases only a slot
        /// it owns.
        /// </summary>
        private static bool _hasMutex;
        /// <summary>
        /// Static copy of the started queue, set by Main after Start returns. AgentLeaveChat reads
        /// this property rather than _queue.
        /// </summary>
        private static IIMQueue Queue { get; set; }
        /// <summary>
        /// Built in Start from the new queue before events are bound. DispatchActivity hands
        /// activities received over IPC to it.
        /// </summary>
        private ActivityHandler _activityHandler;


        /// <summary>
        /// Main
        /// </summary>
        /// <param name="args"></param>
        public static void Main(string[] args)
        {
            // Console output and error are sent into log4net. The Synchronized wrapper serializes
            // writes coming from several threads.
            System.Console.SetOut(TextWriter.Synchronized(new Log4NetTextWriter()));
            System.Console.SetError(TextWriter.Synchronized(new Log4NetTextWriter()));

            // The first argument must be an integer queue ID. A missing or non-numeric argument
            // throws before the semaphore or logging is set up.
            var queueId = Convert.ToInt32(args[0]);
            // Initial and maximum count are both 1, and the name is shared across processes. For
            // example, queue 7 uses "ChimeQueueHost 7".
            _singleInstance = new Semaphore(1, 1, $"ChimeQueueHost {queueId}");
            // With exactly one argument the default settings.xml is used. Otherwise the second
            // argument names the config file, and any further arguments are ignored.
            var configFileName = args.Length == 1 ? "settings.xml" : args[1];

            // WaitOne with TimeSpan.Zero tries once without blocking. A false result means another
            // process already holds this queue's slot.
            _hasMutex = _singleInstance.WaitOne(TimeSpan.Zero, true);
            Console.WriteLine(_hasMutex ? "Obtained mutex" : "Could not obtain mutex");

            if (_hasMutex)
            {
                var queueBotProg = new LyncOnlineQueue(queueId, configFileName);
                // Blocks Main until startup finishes. On a failed start, Start calls Terminate
                // itself, so the process exits inside this Wait.
                queueBotProg.Start().Wait();
                // Publishes the queue through the static Queue property, which AgentLeaveChat
                // uses.
                Queue = queueBotProg._queue;

                // All work runs on IPC and queue event threads. The process normally ends through
                // Environment.Exit in Terminate; if Running was never set, this loop is skipped
                // and Main simply returns.
                while (Running)
                {
                    Thread.Sleep(1000);
                }
            }
            else
            {
                // Duplicate-instance path. It logs, sends an SMTP notice and waits for it, then
                // exits with -2 without releasing the semaphore, because _hasMutex is false.
                Console.WriteLine($"ChimeQueueHost for queue {queueId} is already running, cannot start new instance!");
                Log.Fatal($"ChimeQueueHost for queue {queueId} is already running, cannot start new instance!");
                SmtpErrorNotifier.SendErrorMessage($"Unable to start queue {queueId} - Queue process is already running",
                    $"Unable to start process for queue {queueId} because there is already another process for this queue ID.");
                // Waits for the queued mail to finish sending, because Terminate ends the process
                // right after.
                SmtpErrorNotifier.WaitForCompletion();
                Terminate(-2);
            }
        }


        /// <summary>
        /// Starts out empty. Start replaces it with the handlers from ChimeEventHandler.CreateAll,
        /// and OnShutdown disposes and clears them.
        /// </summary>
        private List<ChimeEventHandler> _eventHandlers = new List<ChimeEventHandler>();

        /// <summary>
        /// The steps in this constructor depend on their order. Settings load first, then the
        /// logging context, logging configuration and appender paths, then the expert pool and IPC,
        /// and the parent-process watch comes last.
        /// </summary>
        private LyncOnlineQueue(int queueId, string configFileName)
        {

            _queueId = queueId;
            _configFileName = configFileName;
            // Routes ErrorNotifier reports to SmtpErrorNotifier.SendErrorMessage, the same sender
            // Main and the fatal-error handlers use directly.
            ErrorNotifier.BindHandler(SmtpErrorNotifier.SendErrorMessage);
            // Loads the settings file named on the command line. UpdateSmtpSettings calls this
            // again to re-read the same file.
            XmlConfigurationManager.Initialize(_configFileName);

            // These global context values are available to every log4net layout for the life of
            // the process. They include the assembly version, the UTC offset, the queue ID and
            // name, and the process ID.
            log4net.GlobalContext.Properties["ChimeBuildNumber"] = GetType().Assembly.GetName().Version;
            log4net.GlobalContext.Properties["ServerTimeZone"] = TimeZoneInfo.Local.GetUtcOffset(DateTime.UtcNow);
            log4net.GlobalContext.Properties["QueueID"] = queueId;
            // The queue name is looked up once here by queue ID. Renames made later by
            // UpdateBasicSettings do not change this logging property.
            log4net.GlobalContext.Properties["QueueName"] = QueueData.Instance.GetQueueName(queueId);
            log4net.GlobalContext.Properties["ProcId"] = Process.GetCurrentProcess().Id;

            // Configure logging for console application
            XmlConfigurator.Configure();

            // good to do this right after we've populated the log context properties
            SetupTelemetry();
            // Telemetry is applied once directly and then again on every settings change, so a
            // newly added or removed key takes effect without a restart.
            ChimeSettings.SettingsChanged += (sender, args) => SetupTelemetry();
            // Must run after XmlConfigurator.Configure, because it rewrites the file paths of
            // appenders that the configuration created.
            SetupLogFile(_queueId);
            // Bind unhandled exception function
            AppDomain.CurrentDomain.UnhandledException += CurrentDomainOnUnhandledException;

            // Logs the system information and current settings as minimal console tables. This
            // gives each queue's log a self-describing header.
            Log.Info($"\r\nSystem Information\r\n{SystemInformation.AsTable(typeof(LyncOnlineQueue)).ToMinimalString()}");
            Log.Info($"\r\nApplication Settings\r\n{XmlConfigurationManager.AsTable().ToMinimalString()}");
            // Log queue start
            Log.Info($"Starting queue {_queueId}");

            // Fills the shared expert pool before IPC starts, so that pool commands arriving over
            // the pipe find it populated.
            ExpertPool.Instance.PopulateExpertPoolOnStartUp();

            // Start IPC System
            var pipeClient = new PipeIpcClient(_queueId);
            // Keeps the pipe client as the IPC endpoint for this instance. Its SendMessage is also
            // installed as IpcSender's static sender, so other code can send through the same
            // pipe.
            _client = pipeClient;
            IpcSender.SendMessage = pipeClient.SendMessage;

            // Looks for the parent process this queue process belongs to. If none is found,
            // Shutdown runs from inside the constructor and the process exits with code 0 before
            // Start is reached.
            var chimeProc = ChimeProcess.Find();
            if (chimeProc == null)
            {
                Log.Fatal("Unable to find Chime.exe process");
                Shutdown();
                return;
            }

            Log.Debug($"Found host Chime.exe process {chimeProc.Id}");
            // Exited is raised only when EnableRaisingEvents is true.
            chimeProc.EnableRaisingEvents = true;
            // Ties this process's lifetime to the parent: when the parent exits, the queue is
            // stopped and this process terminates.
            chimeProc.Exited += (sender, args) =>
            {
                Log.Fatal($"Chime.exe process {chimeProc.Id} has terminated unexpectedly.  Terminating queue process");
                Shutdown();
            };
        }

        /// <summary>
        /// Copies the Application Insights key from settings into the active telemetry
        /// configuration. When no key is configured, it sets an empty string instead of keeping an
        /// older key.
        /// </summary>
        private static void SetupTelemetry()
        {
            // populate app insights key - this is the way recommended by MSFT in their profiler documentation
            if (!string.IsNullOrEmpty(ChimeSettings.Logging.ApplicationInsightsKey))
                TelemetryConfiguration.Active.InstrumentationKey = ChimeSettings.Logging.ApplicationInsightsKey;
            else
                TelemetryConfiguration.Active.InstrumentationKey = string.Empty;
        }

        /// <summary>
        /// Start
        /// </summary>
        /// <returns></returns>
        private async Task Start()
        {
            // The outer handler catches failures from ChimeEventHandler.CreateAll or from the
            // reporting block below, and exits with code -1.
            try
            {
                var failedToStart = false;
                var errorMessage = string.Empty;

                // Handlers are created before BindEvents, which passes this list to
                // ChimeEventHandler.BindAll.
                _eventHandlers = await ChimeEventHandler.CreateAll();

                // Start listening for system boss commands
                try
                {
                    await _client.Start(); // must start client prior to queue or the queue will hang
                    // A null result is treated as a failed start, and that queue is marked
                    // disabled in the data layer below.
                    var queue = QueueFactory.Create(_queueId);
                    if (queue != null)
                    {
                        // Created before the IPC events are bound, so DispatchActivity has a
                        // handler once activities can arrive.
                        _activityHandler = new ActivityHandler(queue);
                        // Events are bound before queue.Start, so state changes raised during
                        // startup already reach the IPC client.
                        BindEvents(queue, _client);
                        await queue.Start();
                        // Alias dispatcher failures do not fail the start. They are joined into
                        // one message, such as "Unable to start alias dispatchers:\r\n<uri>:
                        // <details>\r\n", which is logged and passed along with the success flag.
                        if (queue.QueueListener.AliasErrors.Any())
                        {
                            errorMessage = queue.QueueListener.AliasErrors.Aggregate(
                                                            new StringBuilder("Unable to start alias dispatchers:\r\n"),
                                                           (sb, health) => sb.AppendLine($"{health.URI}: {health.Details}")).ToString();
                            Log.Warn(errorMessage);
                        }

                        // _queue and Running are set only after a start that did not throw, so
                        // handlers that check _queue see a started queue.
                        _queue = queue;
                        Running = true;

                        // check for Behavior Control Center - if Found, activate it
                        try
                        {
                            // Failures while loading virtual agents are logged here and do not
                            // turn a started queue into a failed one.
                            if (ChimeSettings.VirtualAgent.EnableVirtualAgents)
                            {
                                TurnOnVirtualAgentsForQueue();
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.Error($"Exception in {ex.TargetSite.Name}", ex);
                        }
                    }
                    else
                    {
                        // Marks the start as failed and persists the queue as disabled (SetEnabled
                        // false) for this queue ID.
                        failedToStart = true;
                        Log.Warn(
                                string.Format(
                                    "\nCould not start queue {0}\nSetting queue to disabled: queue ID {1}", _queueId,
                                    _queueId));
                        QueueData.Instance.SetEnabled(_queueId, false);
                    }
                }
                catch (Exception ex)
                {
                    // Any exception from starting the client or queue becomes the error message
                    // sent back over IPC.
                    failedToStart = true;
                    errorMessage = ex.Message;
                    Log.Error($"Exception in {ex.TargetSite.Name}", ex);
                }
                finally
                {
                    // The finally block reports the outcome on every path of the inner try,
                    // including exceptions.
                    Log.Debug("Signalling queue " + (failedToStart ? "failed to start" : "started"));
                    // Reports success or failure with the message. On success the message is
                    // empty, or it lists the alias dispatcher errors collected above.
                    _client.Office365QueueStarted(!failedToStart, errorMessage);
                    if (failedToStart)
                    {
                        Log.Error("Queue failed to start. Exiting...");
                        // Failure cleanup: stop the pipe client, let pending SMTP mail finish,
                        // pause briefly, then exit with code 1. GC.Collect below is therefore
                        // reached only after a successful start.
                        _client.Stop();
                        SmtpErrorNotifier.WaitForCompletion();
                        Thread.Sleep(100);
                        Terminate(1);
                    }
                }
                // Forces a collection once startup work is finished.
                GC.Collect();
            }
            catch (Exception ex)
            {
                Log.Error($"Error starting queue {_queueId}");
                Log.Error($"Exception in {ex.TargetSite.Name}", ex);
                // Exit code -1 marks an unexpected startup error, as distinct from 1 (the queue
                // failed to start), -2 (duplicate instance) and 0 (shutdown).
                Terminate(-1);
            }
        }

        /// <summary>
        /// Single exit point for the process. It clears Running so Main's loop stops, releases the
        /// semaphore only if this process took it, then calls Environment.Exit, which does not
        /// return.
        /// </summary>
        private static void Terminate(int code)
        {
            Running = false;
            if (_hasMutex)
            {
                Console.WriteLine("Releasing mutex");
                _singleInstance.Release();
            }

            Environment.Exit(code);
        }

        /// <summary>
        /// Bind IMQueue events to respective methods.
        /// </summary>
        /// <param name="queue">Queue to bind events to</param>
        /// <param name="ipcClient">IpcClient to listen for events for</param>
        private void BindEvents(IIMQueue queue, IpcClientBase ipcClient)
        {
            // Both arguments are required, because every binding below dereferences them.
            if (queue == null) throw new ArgumentNullException(nameof(queue));
            if (ipcClient == null) throw new ArgumentNullException(nameof(ipcClient));

            // Binds the handlers created in Start, then logs the resulting EventQueue callback
            // table for diagnosis.
            ChimeEventHandler.BindAll(_eventHandlers);
            Log.Debug(EventQueue.Instance.CallbacksTable().ToMinimalString());

            // Fatal Queue Error
            queue.FatalQueueError += OnFatalQueueError;

            // State Changed
            queue.QueueOnlineStateChanged += (sender, args) => { ipcClient.SignalQueueAvailability(_queueId, args.Online); };

            // Alias Online State Changed
            queue.AliasStateChanged += (sender, args) =>
            {
                // Forwards alias online/offline changes to the parent over IPC.
                ipcClient.SignalAliasState(args);
            };

            // new context window tabs to display
            queue.NewContextWindowTabsProvided += (sender, args) =>
            {
                // Forwards the extra context window tabs for a session, identified by its session
                // GUID.
                ipcClient.SignalNewContextWindowTabs(args.SessionGuid, args.CustomTabs);
            };

            // NewSeekerQuestonProvided
            queue.NewSeekerQuestionProvided += (sender, args) =>
            {
                // Sends a seeker's replacement question for the session to the parent.
                ipcClient.SetNewSeekerQuestion(args.SessionGuid, args.NewQuestion);
            };

            // ExpertConcurrentSeekersChanged
            queue.ExpertConcurrentSeekersChanged += ExpertConcurrentSeekersChanged;

            // SeekerSessionStateMachine changed (one quick way to handle logging session-state-changes to the DB)
            EventQueue.Instance.RegisterCallback<SessionStateChangedEventArgs>(
                ipcClient.SessionStateChanged);

            // ExpertChatsPerDayChanged
            queue.ExpertChatsPerDayChanged += (sender, args) => ipcClient.ExpertChatsTodayChanged(args.ExpertId,
                args.ChatsToday);

            // Agent Lockout Notification
            queue.Router.AgentLockedOut += (sender, args) =>
            {
                // Router lockout and prompt notifications are relayed unchanged to the parent.
                ipcClient.SignalAgentLocked(args);
            };

            // Agent Prompted
            queue.Router.AgentPrompted += (sender, args) =>
            {
                ipcClient.SignalAgentPrompted(args);
            };


            // Gives ConversationSink the queue's live session list as its active session cache.
            // Each activity the sink enqueues is then forwarded over IPC.
            ConversationSink.Instance.ActiveSessionCache = queue.SessionList;
            ConversationSink.Instance.ActivityEnqueued += (sender, activity) => ipcClient.EnqueueActivity(activity);


            // === Handle Incoming IPC Messages ===

            // Shutdown
            ipcClient.Shutdown += (sender, args) =>
            {
                // A Shutdown command from the parent runs the full shutdown, which ends in
                // Terminate.
                Shutdown();
            };

            // Other Queue Shutdown
            ipcClient.OtherQueueShutdown += OnOtherQueueShutdown;

            // Turn on Virtual Agents
            ipcClient.TurnOnVirtualAgentsForQueue += (sender, args) => TurnOnVirtualAgentsForQueue();

            // Update Virtual Agents
            ipcClient.UpdateVirtualAgentsForQueue += (sender, args) => UpdateVirtualAgentsForQueue();

            // Turn off virtual agents
            ipcClient.TurnOffVirtualAgentsForQueue += (sender, args) => TurnOffVirtualAgentsForQueue();

            // Update expert list
            ipcClient.UpdateExpertList += (sender, args) => UpdateExpertList();

            // Reload Schedule
            ipcClient.ReloadSchedule += (sender, args) => ReloadSchedule();

            // Update SMTP Settings
            ipcClient.UpdateSmtpSettings += (sender, args) => UpdateSmtpSettings();

            // Update TextResources
            ipcClient.UpdateTextResources += (sender, args) => UpdateTextResources();

            // Update Expert Pool
            ipcClient.UpdateExpertPool += (sender, args) => UpdateExpertPool();

            // Enable / disable expert in queue
            ipcClient.EnableExpert += (sender, args) => EnableExpert(args.ExpertId);
            // Each enable or disable also recomputes queue availability (see EnableExpert and
            // DisableExpert).
            ipcClient.DisableExpert += (sender, args) => DisableExpert(args.ExpertId);

            // Kill Session
            ipcClient.KillSession += (sender, args) => KillSession(args.SessionGuid);
            // Complete Session (send evaluation)
            ipcClient.CompleteSession += (sender, args) => CompleteSession(args.SessionGuid);

            // Agent leave chat
            ipcClient.AgentLeaveChat += (sender, args) =>
            {
                // Removes an agent from a chat. See AgentLeaveChat for the session lookup and the
                // Teams-specific steps.
                AgentLeaveChat(args);
            };

            // PickChat
            ipcClient.PickChat += (sender, args) =>
            {
                // PickChat queues its work on the thread pool, so this IPC handler returns at
                // once.
                PickChat(args);
            };

            // UpdateQueueRouting
            ipcClient.UpdateQueueRouting += (sender, args) =>
            {
                // Applies a full routing update from the command arguments combined with stored
                // routing settings.
                UpdateQueueRouting(args);
            };

            // UpdateQueueRoutingMenu
            ipcClient.UpdateQueueRoutingMenu +=
                (sender, args) =>
                    UpdateQueueRoutingMenu(args.ShowRoutingMenuLyncClient, args.ShowRoutingMenuWebClient,
                         args.RoutingTagMenuTimeout);

            // Send standard reply from CC Client to Seeker
            ipcClient.SendStandardReply += (sender, args) => SendStandardReply(args.SessionGuid, args.StandardReplyId);
            // Send custom standard reply from CC Client to Seeker
            ipcClient.SendCustomStandardReply +=
                (sender, args) => SendCustomStandardReply(args.SessionGuid, args.StandardReplyText, args.OriginalReplyId);

            // Send file from CC Client to Seeker
            ipcClient.SendSessionFile += (sender, args) => SendSessionFile(args.SessionGuid, args.FileName, args.FileUrl);

            // Set chat transcript requested
            ipcClient.SetTranscriptRequestedForSession +=
                (sender, args) => SetTranscriptRequestedForSession(args.SessionGuid, args.ChatTranscriptRequested);


            // UpdateBasicQueueSettings
            ipcClient.UpdateBasicSettings +=
                (sender, args) =>
                    UpdateBasicSettings(args.QueueName, args.Description, args.EnableChatTranscripts, args.LicenseId, args.RestartAlertManager);

            // Inbound counterpart of ExpertConcurrentSeekersChanged. Changes received over IPC are
            // applied to the shared ExpertPool, while this queue's own changes go out through the
            // handler bound earlier.
            ipcClient.ExpertConcurrentChatsChangedEvent += (sender, args) => ExpertConcurrentChatsChanged(args);

            // SetExpertConcurrentChatCount
            ipcClient.SetExpertConcurrentChatsEvent +=
                (sender, args) => SetExpertConcurrentChats(args.ExpertId, args.NewConversationCount);

            // ExpertChatsTodayChanged
            ipcClient.ExpertChatsTodayChangedEvent +=
                (sender, args) => ExpertChatsTodayChanged(args.ExpertId, args.NewChatsTodayCount);

            // Heartbeat
            ipcClient.Heartbeat += (sender, args) => Heartbeat();

            // SyncActiveChatCounts
            ipcClient.SyncActiveChatCountsEvent += (sender, args) => SyncActiveChatCounts(args);

            // RestartAlias
            ipcClient.RestartAlias += (sender, args) => RestartAlias(args);

            // LockAgent
            ipcClient.LockAgent += (sender, args) => LockAgent(args);

            // PushSeekerData
            ipcClient.SeekerDataRecieved +=
                (sender, args) => PushSeekerData(args.SessionGuid, args.SeekerData);

            // watch for new activities being dispatched from queue processes
            ipcClient.ActivityRecieved += (sender, activity) => DispatchActivity(activity);

            // watch for new presence updates received from queue processes
            ipcClient.PresencesRecieved += (sender, command) => HandlePresences(command);

            // watch for queue procs notifying us that a seeker has hung up
            ipcClient.EndSeekerSession += (sender, command) => HandleSeekerSessionEnded(command);

            // watch for statuses of other queue processes
            ipcClient.OtherQueueAvailabilityChanged +=
                (sender, command) => QueueAvailabilityMap.Update(command.QueueId, command.IsAvailable);


            // return alert to chime for distribution via the hub because queue procs can't do this themsleves
            EventQueue.Instance.RegisterCallback<HubAlertModel>(
                instance => { _client.SendAlert(instance); }
            );
        }

        /// <summary>
        /// Another queue's process has ended, so the shared expert pool is told to treat that queue
        /// ID as dead.
        /// </summary>
        private void OnOtherQueueShutdown(object sender, ShutdownQueueCommand e)
        {
            Log.Debug($"Received message that queue {e.QueueId} has terminated");

            ExpertPool.Instance.QueueDead(e.QueueId);
        }

        /// <summary>
        /// Applies a batch of presence updates received over IPC. It logs every entry as a table
        /// row, changes presence only for URIs found in this queue's expert list, and recomputes
        /// availability once for the batch.
        /// </summary>
        private void HandlePresences(AgentPresencesCommand command)
        {
            if (_queue != null)
            {
                try
                {
                    var eventArgList = new List<ExpertStatusChangedEventArgs>();
                    var sb = new StringBuilder("Presence Update Received\r\n");

                    // Every presence in the command gets a row, including URIs that are not in
                    // this queue's expert list.
                    var table = new ConsoleTable("URI", "Role in Queue", "Presence");
                    foreach (var presence in command.Presences)
                    {
                        var role = _queue.ExpertList.GetRole(presence.AgentUri.ToString());
                        table.AddRow(presence.AgentUri.ToString(), role, presence.Presence);

                        // Looks up the expert by URI string. Unknown URIs return null and are only
                        // logged.
                        var expert = _queue.ExpertList[presence.AgentUri.ToString()];
                        if (expert != null)
                        {
                            // Changes the presence for this queue's ID. The returned event args
                            // are collected so that they are logged in one call after the loop.
                            var eventArgs = expert.ChangePresence(_queue.ID, presence.Presence);
                            eventArgList.Add(eventArgs);
                        }
                    }
                    sb.AppendLine(table.ToMinimalString());

                    // Availability events for the whole batch are written together.
                    SessionLoggingData.Instance.LogAvailabilityEventsInQueue(eventArgList);
                    Log.Debug(sb.ToString());

                    // Recomputes availability once after all presences are applied, rather than
                    // once per expert.
                    _queue.UpdateQueueAvailability();
                }
                catch (Exception ex)
                {
                    // An exception stops the remaining entries in the batch, skips the
                    // availability update, and is logged here.
                    Log.Error($"Exception in {nameof(HandlePresences)}()", ex);
                }
            }
        }

        /// <summary>
        /// Async void event handler, so its exceptions are caught inside. It emails the error,
        /// signals the parent with false (Shutdown passes true), then OnShutdown(false) stops the
        /// queue and exits the process with code 0.
        /// </summary>
        private async void OnFatalQueueError(object sender, FatalQueueErrorEventArgs e)
        {
            try
            {
                Log.Fatal($"Fatal queue error in Queue {e.QueueName}[ID={e.QueueID}](URI={e.QueueURI}) - {e.ErrorMessage}");
                Log.Fatal($"Trying to restart queue {e.QueueName}[ID={e.QueueID}](URI={e.QueueURI})");
                SmtpErrorNotifier.SendErrorMessage($"Fatal error in Queue {e.QueueName}",
                    $"Fatal error in Queue {e.QueueName}[ID={e.QueueID}](URI={e.QueueURI})\n{e.ErrorMessage}");
                _client.SignalQueueShuttingDown(_queueId, false);
                await OnShutdown(false);
            }
            catch (Exception ex)
            {
                Log.Error($"Exception in {ex.TargetSite.Name}", ex);
            }
        }

        /// <summary>
        /// Handles exceptions that nothing else caught. It always logs. When the runtime is
        /// terminating, it also emails the stack trace, signals the parent, and waits for the mail
        /// to finish before the process dies.
        /// </summary>
        private void CurrentDomainOnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            var exception = (Exception)e.ExceptionObject;
            Log.Error($"Exception in {exception.TargetSite.Name}", exception);
            if (e.IsTerminating)
            {
                SmtpErrorNotifier.SendErrorMessage("ChimeQueueHost Terminating: - " + exception.Message,
                    exception.StackTrace);
                _client.SignalQueueShuttingDown(_queueId, false);
                SmtpErrorNotifier.WaitForCompletion();
            }
        }

        /// <summary>
        /// Points four named appenders at per-queue files. A failure is written to the console,
        /// which is itself routed into log4net.
        /// </summary>
        private static void SetupLogFile(int queueId)
        {
            try
            {
                SetupAppender("debug", queueId, "DebugAppender");
                SetupAppender("sql", queueId, "SQLDebugAppender");
                SetupAppender("alerts", queueId, "AlertAppender");
                SetupAppender("alertSummary", queueId, "AlertSummaryAppender");
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error initializing logging system!\n" + ex.Message + "\n" + ex.StackTrace);
            }
        }

        /// <summary>
        /// Only an appender with this name that is a RollingFileAppender is changed; others, or a
        /// missing one, are left alone. For example, label "debug" and queue 7 give
        /// "logs/debug-queue-7-", and ActivateOptions reopens the appender with that path.
        /// </summary>
        private static void SetupAppender(string filenameLabel, int queueId, string appenderName)
        {
            if (LogManager.GetRepository().GetAppenders()
                    .FirstOrDefault(a => a.Name == appenderName) is RollingFileAppender appender)
            {
                appender.File = $@"logs/{filenameLabel}-queue-{queueId}-";
                appender.ActivateOptions();
                Log.Debug($"Now logging {filenameLabel} output to {appender.File}");
            }
        }




        #region Event handlers for IPC messages


        /// <summary>
        /// Executes shutdown procedure for this queue
        /// </summary>
        private async Task OnShutdown(bool keepAlive = false)
        {
            // Stops the queue, waits two seconds, and unhooks the concurrent-seekers handler. The
            // finally block runs even if stopping threw, and unless keepAlive is true it disposes
            // the event handlers, stops IPC and exits with code 0.
            try
            {
                Log.Debug("Shutdown order received");
                try
                {
                    if (_queue != null)
                    {
                        await _queue.Stop();
                        // During this two-second wait after Stop, concurrent-seeker changes are
                        // still forwarded over IPC. The handler is removed only afterwards.
                        await Task.Delay(2000);
                        _queue.ExpertConcurrentSeekersChanged -= ExpertConcurrentSeekersChanged;
                    }


                }
                catch (Exception ex)
                {
                    Log.Error($"Exception in {ex.TargetSite.Name}", ex);
                }
            }
            finally
            {
                if (!keepAlive)
                {
                    ChimeEventHandler.DisposeAll(_eventHandlers);
                    _eventHandlers.Clear();
                    Log.Debug("Exiting...");
                    _client.Stop();
                    Terminate(0);
                }
            }
        }

        /// <summary>
        /// Passes this queue's concurrent-chat changes straight to the parent over IPC.
        /// </summary>
        private void ExpertConcurrentSeekersChanged(object sender, ExpertConcurrentSeekerChangedEventArgs e)
        {
            _client.ExpertConcurrentChatsChanged(e);
        }

        /// <summary>
        /// Updates the expert pool.
        /// </summary>
        private void UpdateExpertPool()
        {
            // Reloads the shared expert pool. Errors are logged and not rethrown to the IPC
            // caller.
            try
            {
                Log.DebugFormat("Queue {0} updating Expert Pool", _queueId);
                ExpertPool.Instance.UpdatePool();
            }
            catch (Exception ex)
            {
                Log.Error($"Exception in {ex.TargetSite.Name}", ex);
            }
        }

        /// <summary>
        /// Updates the SMTP settings for the queue.
        /// </summary>
        private void UpdateSmtpSettings()
        {
            // Re-reads the whole settings file, not only the SMTP part. With no queue running, the
            // settings reload but no event is posted and no helper is rebuilt.
            XmlConfigurationManager.Initialize(_configFileName);
            if (_queue != null)
            {
                EventQueue.Instance.PostEvent(new QueueSettingsChanged(_queueId));
                Log.DebugFormat($"Cleared and reinitialized {_configFileName} for queue {_queue.ID}");
                _queue.InitializeSmtpHelper();
            }
        }

        /// <summary>
        /// Posts QueueSettingsChanged even when no queue is running, then refreshes text resources
        /// only if one exists.
        /// </summary>
        private void UpdateTextResources()
        {
            EventQueue.Instance.PostEvent(new QueueSettingsChanged(_queueId));
            _queue?.UpdateTextResource();
        }

        private void ReloadSchedule()
        {
            EventQueue.Instance.PostEvent(new QueueSettingsChanged(_queueId));
            // Blocks the IPC handler thread until the schedule reload task finishes.
            _queue?.ReloadSchedule().Wait();
        }

        /// <summary>
        /// Handles the Shutdown
        /// </summary>
        private void Shutdown()
        {
            // Signals the parent with true, then runs OnShutdown, which ends in Terminate. The
            // process therefore exits inside Wait, and the catch repeats both steps if the first
            // attempt throws first.
            try
            {
                Log.Debug("Shutdown received");
                _client.SignalQueueShuttingDown(_queueId, true);
                OnShutdown().Wait();
            }
            catch (Exception ex)
            {
                Log.Error($"Exception in {ex.TargetSite.Name}", ex);
                _client.SignalQueueShuttingDown(_queueId, true);
                OnShutdown().Wait();
            }
        }

        /// <summary>
        /// Sets the ChatTranscriptRequested flag on a session to true or false
        /// </summary>
        /// <param name="sessionGuid"></param>
        /// <param name="chatTranscriptRequested"></param>
        private void SetTranscriptRequestedForSession(string sessionGuid, bool chatTranscriptRequested)
        {
            // Sets the transcript flag on one session. A missing queue or unknown GUID leaves
            // everything unchanged.
            try
            {
                if (_queue == null)
                    return;
                var session = _queue.SessionList.GetSession(sessionGuid);
                if (session == null)
                {
                    Log.Warn($"No session with guid {sessionGuid}");
                    return;
                }

                session.ChatTranscriptRequested = chatTranscriptRequested;
            }
            catch (Exception ex)
            {
                Log.Error($"Exception in {ex.TargetSite.Name}", ex);
            }
        }

        /// <summary>
        /// Handles Expert Concurrent Chats Changed
        /// </summary>
        private static void ExpertConcurrentChatsChanged(ExpertConcurrentSeekerChangedEventArgs args)
        {
            // Unknown expert IDs are ignored. Otherwise the expert adjusts its own count from the
            // event args.
            var expert = ExpertPool.Instance.Get(args.ExpertId);
            expert?.IncrementCurrentSeekerCount(args);
        }

        /// <summary>
        /// Sets the expert concurrent chats.
        /// </summary>
        /// <param name="expertId">The expert identifier.</param>
        /// <param name="newCount">The new count.</param>
        private static void SetExpertConcurrentChats(int expertId, int newCount)
        {
            // Sets an absolute count for one pooled expert. Unknown IDs are ignored, and negative
            // counts are clamped to zero, so -2 becomes 0 and 3 stays 3.
            var expert = ExpertPool.Instance.Get(expertId);
            if (expert == null)
                return;

            newCount = Math.Max(0, newCount);
            Log.Info($"Setting CurrentSeekerCount for expert {expert.ExpertDN} from {expert.CurrentSeekerCount} to {newCount}");
            expert.SetCurrentSeekerCount(newCount);
        }

        /// <summary>
        /// Syncs the active chat counts.
        /// </summary>
        /// <param name="nonZeroAgents">The non zero agents.</param>
        private static void SyncActiveChatCounts(Dictionary<int, int> nonZeroAgents)
        {
            // Sets counts only for the IDs in the dictionary. Experts not listed keep their
            // current count, and IDs missing from the pool are skipped.
            foreach (var pair in nonZeroAgents)
            {
                var expert = ExpertPool.Instance.Get(pair.Key);
                expert?.SetCurrentSeekerCount(pair.Value);
            }
        }

        /// <summary>
        /// Restarts the alias.
        /// </summary>
        /// <param name="uri">The uri.</param>
        private void RestartAlias(string uri)
        {
            // Drops every session on the alias before restarting its listener. Both steps are
            // waited on in that order, and the string is converted to SipUri for each call.
            try
            {
                // Bounce alias
                if (_queue != null)
                {
                    // Disconnect all sessions that are using this alias
                    _queue.SessionList.DisconnectAllSessionsForEndpoint((SipUri)uri).Wait();

                    // Restart alias
                    _queue.QueueListener.RestartAlias((SipUri)uri).Wait();
                }
            }
            catch (Exception ex)
            {
                Log.Error($"Exception in {ex.TargetSite.Name}", ex);
            }
        }

        /// <summary>
        /// Locks the agent.
        /// </summary>
        /// <param name="args">The <see cref="LockoutAgentEventArgs" /> instance containing the event data.</param>
        private void LockAgent(LockoutAgentEventArgs args)
        {
            // Forwards the lockout request to the router when a queue exists. Errors are logged
            // only.
            try { _queue?.Router.LockoutAgent(args); }
            catch (Exception ex) { Log.Error($"Exception in {ex.TargetSite.Name}", ex); }
        }

        /// <summary>
        /// Adds seeker data directly to the SeekerDataQueue if data is provided
        /// If data is null, the seeker data is cleared from the SeekerDataQueue
        /// </summary>
        /// <param name="seekerGuid"></param>
        /// <param name="seekerData"></param>
        private static void PushSeekerData(string seekerGuid, Dictionary<string, string> seekerData)
        {
            // A null dictionary is a request to clear: the seeker's entry is removed instead of
            // added.
            if (seekerData != null)
                SeekerDataQueue.AddSeekerData(seekerGuid, seekerData);
            else
                SeekerDataQueue.ClearSeekerData(seekerGuid);
        }

        /// <summary>
        /// Hands an activity received over IPC to the ActivityHandler built from the queue in
        /// Start.
        /// </summary>
        private void DispatchActivity(Activity activity)
        {
            _activityHandler.EnqueueActivity(activity);
        }

        /// <summary>
        /// Updates the Queue Description
        /// </summary>
        /// <param name="qName"></param>
        /// <param name="qDescription"></param>
        /// <param name="enableChatTranscripts"></param>
        /// <param name="licenseID"></param>
        /// <param name="restartAlertManager"></param>
        private void UpdateBasicSettings(string qName, string qDescription, bool enableChatTranscripts, int licenseID, bool restartAlertManager)
        {
            // Runs on the thread pool, so the IPC handler returns immediately. The async lambda
            // becomes async void, which is why all errors are caught inside it.
            ThreadPool.QueueUserWorkItem(async state =>
            {
                try
                {
                    EventQueue.Instance.PostEvent(new QueueSettingsChanged(_queueId)); // updating basic queue settings

                    if (_queue != null)
                    {
                        // Whether transcripts are sent by default is read from stored settings by
                        // queue ID, not from the command arguments.
                        var basicSettings = QueueData.Instance.GetBasicQueueSettings(_queueId);
                        Log.Info($"Updating queue\n\tName: {qName}\n\tDescription: {qDescription}\n\tenableChatTranscripts: {enableChatTranscripts}");
                        _queue.Info.QueueName = qName;
                        _queue.Description = qDescription;
                        _queue.SendChatTranscriptToSeeker = enableChatTranscripts;
                        _queue.SendChatTranscriptsByDefault = basicSettings.sendTranscriptsByDefault;

                        // Alias dispatchers are refreshed after the new name and description are
                        // set on the queue.
                        await _queue.QueueListener.UpdateAliasDispatchers();

                        // The license is applied only when restartAlertManager is true. The return
                        // ends just this work item.
                        if (!restartAlertManager)
                            return;
                        _queue.SetLicense(licenseID);
                    }
                }
                catch (Exception ex)
                {
                    Log.Error($"Exception in {ex.TargetSite.Name}: {ex.Message}", ex);
                }
            }
            );
        }

        /// <summary>
        /// Disables the expert
        /// </summary>
        /// <param name="expertId"></param>
        private void DisableExpert(int expertId)
        {
            // Disables the expert in this queue's list, then recomputes queue availability so the
            // change takes effect right away.
            if (_queue != null)
            {
                _queue.ExpertList.DisableExpert(expertId);
                _queue.UpdateQueueAvailability();
            }
        }

        /// <summary>
        /// Enables the expert
        /// </summary>
        /// <param name="expertId"></param>
        private void EnableExpert(int expertId)
        {
            // Mirrors DisableExpert: enables the expert, then recomputes queue availability.
            if (_queue != null)
            {
                _queue.ExpertList.EnableExpert(expertId);
                _queue.UpdateQueueAvailability();
            }
        }

        /// <summary>
        /// Disconnect session from seeker and expert
        /// </summary>
        /// <param name="sessionGuid"></param>
        private void KillSession(string sessionGuid)
        {
            // Blocks the IPC thread until the disconnect task completes. Nothing happens when no
            // queue is running.
            _queue?.SessionList.DisconnectSession(sessionGuid).Wait();
        }

        /// <summary>
        /// Handles a seeker hang-up. It polls the session list every 100 ms for up to about 10
        /// seconds, blocking this thread, until the session with the command's ChatID appears, then
        /// drops the seeker's inbound connection.
        /// </summary>
        private void HandleSeekerSessionEnded(EndSeekerSessionCommand command)
        {
            Log.Fatal("HandleSeekerSessionEnded");
            if (_queue == null)
                return;
            var timeout = DateTime.UtcNow.AddSeconds(10);
            ISession session = null;
            while (session == null && DateTime.UtcNow < timeout)
            {
                session = _queue.SessionList.GetSession(command.ChatID);
                if (session == null)
                    Thread.Sleep(100);
            }
            if (session != null)
            {
                // Logs the seeker's identifiers before the drop, because the session may be torn
                // down by DropSeeker.
                Log.Info($"Initiating seeker disconnection Session {session.SessionID}, seeker {session.Seeker.SeekerDN} ({session.Seeker.SipUri})({session.Seeker.Email})");
                session.InboundConnection.DropSeeker();
            }
            else
            {
                Log.Warn($"{nameof(HandleSeekerSessionEnded)}: No session found with ChatID {command.ChatID}");
            }
        }

        /// <summary>
        /// leaves a chat
        /// </summary>
        /// <param name="args"></param>
        private void AgentLeaveChat(LeaveChatCommand args)
        {
            try
            {
                if (_queue == null)
                    return;

                // Looks up the session by GUID first, then falls back to the numeric session ID.
                ISession session = _queue.SessionList.GetSession(args.SessionGuid);
                if (session == null)
                {
                    session = _queue.SessionList.GetSession(args.SessionID);
                }
                if (session != null)
                {
                    // Acts only when the session is in AgentChat; in any other state nothing
                    // happens.
                    if (session.State == SessionState.AgentChat)
                    {
                        // Requires a concrete Session whose inbound connection is a
                        // TeamsInboundConnection; otherwise it logs and returns.
                        var teamsConnection = (session as Session)?.InboundConnection as TeamsInboundConnection;
                        if (teamsConnection == null)
                        {
                            Log.Error($"Inbound connection is not {nameof(TeamsInboundConnection)}");
                            return;
                        }

                        // Needs the agent's own bot chat session within the connection; without
                        // one there is nothing to end.
                        if (!teamsConnection.TryGetAgentSession(args.AgentUri, out var botChatSession))
                        {
                            Log.Error(
                                $"No active chat connection for agent {args.AgentUri} found for chat session {session.SessionID}");
                            return;
                        }

                        // Builds an "/end" reply from the agent's most recent activity and clears
                        // its channel data.
                        var endMsg = botChatSession.MostRecentActivity().CreateReply("/end");
                        // When the recipient ID does not start with "28:", From and Recipient are
                        // swapped before the message is sent.
                        if (!endMsg.Recipient.Id.StartsWith("28:"))
                        {
                            var tmp = endMsg.From;
                            endMsg.From = endMsg.Recipient;
                            endMsg.Recipient = tmp;
                        }
                        endMsg.ChannelData = null;

                        Log.Warn(
                        $"Agent {args.AgentUri} leaving chat session {session.SessionID}");
                        // The "/end" message is added before the bot chat is ended with ForceEnd.
                        botChatSession.AddMessage(endMsg);
                        botChatSession.OnChatEnded(BotChatSessionEndedReason.ForceEnd);

                        // Releases the alias only when the static Queue's listener is a
                        // TeamsQueueListener.
                        if (Queue.QueueListener is TeamsQueueListener teamsQueueListener)
                            teamsQueueListener.ReleaseAlias(args.SessionID, args.AgentID);
                    }
                }
                else
                {
                    Log.Warn($"{nameof(AgentLeaveChat)}: No session found with GUID {args.SessionGuid} or session ID {args.SessionID}");
                    // With no session found, cached bot sessions for this agent and session are
                    // removed and the alias is released anyway, so the agent is not left holding
                    // it.
                    QueueBot.Teams.BotSessionCache.Instance.RemoveAllForAgentAndSession(args.SessionID, args.AgentID);
                    ((TeamsQueueListener)Queue.QueueListener).ReleaseAlias(args.SessionID, args.AgentID);
                }
            }
            catch (Exception ex)
            {
                Log.Error($"Exception in {ex.TargetSite.Name}: {ex.Message}", ex);
            }
        }



        /// <summary>
        /// Ends the seeker chat in the queue
        /// </summary>
        /// <param name="sessionGuid"></param>
        private async Task CompleteSession(string sessionGuid)
        {
            // Called from an IPC event without being awaited, so every error is caught and logged
            // here. A missing queue or unknown GUID only returns or logs.
            try
            {
                if (_queue == null)
                    return;
                var session = _queue.SessionList.GetSession(sessionGuid);
                if (session != null)
                {
                    Log.Warn($"Completing session with GUID {sessionGuid} SessionID = {session.SessionID}");
                    // Both branches first send the post-chat text. A session still in SeekerChat
                    // is then ended through its current state's ConnectionTerminated(false); any
                    // other state is moved to SessionDone.
                    if (session.State == SessionState.SeekerChat)
                    {
                        var concreteSession = (Session)session;

                        var systemVariableValues = new SystemVariables2(session);

                        await session.SendTextResourceToSeeker(
                            TextResourceTypes.SessionDonePostChat, systemVariableValues);

                        await concreteSession.StateMachine.CurrentState.ConnectionTerminated(false);
                    }
                    else
                    {
                        var systemVariableValues = new SystemVariables2(session);

                        await session.SendTextResourceToSeeker(
                        TextResourceTypes.SessionDonePostChat, systemVariableValues);

                        await session.ChangeState(SessionState.SessionDone);
                    }
                }
                else
                    Log.Warn($"CompleteSession: No session found with GUID {sessionGuid}");
            }
            catch (Exception ex)
            {
                Log.Error($"Exception in {ex.TargetSite.Name}: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Pick Chat in Queue for Agent
        /// </summary>
        /// <param name="args"></param>
        private void PickChat(PickChatCommand args)
        {
            if (_queue != null)
            {
                // Run PickChat in its own thread. A 'race' condition may arise where the PickChat function has already 
                // picked the chat within the queue, and yet the agent hasn't received the ChatStarted message. This causes 
                // the old PickChat function (which will fail) to send back an error message to the agent, which in turn causes 
                // the agent to tell the user that he lost a chat
                ThreadPool.QueueUserWorkItem(async state =>
                {
                    try
                    {
                        // Converts the IPC command into the router's argument type. Failures are
                        // logged inside the work item.
                        await _queue.Router.PickChat(args.Convert());
                    }
                    catch (Exception ex)
                    {
                        Log.Error($"Exception in {ex.TargetSite.Name}: {ex.Message}", ex);
                    }
                });
            }
        }

        /// <summary>
        /// ExpertChatsPerDayChanged
        /// </summary>
        /// <param name="expertId"></param>
        /// <param name="chatsToday"></param>
        private static void ExpertChatsTodayChanged(int expertId, int chatsToday)
        {
            // Only raises the local chats-today count. For example, local 5 and incoming 7 give 7,
            // equal values are set unchanged, and local 7 with incoming 5 keeps 7 and logs a
            // warning.
            try
            {
                Log.Info($"Received notification that Expert {expertId} now has {chatsToday} chats today");
                var expert = ExpertPool.Instance.Get(expertId);

                if (expert == null)
                    return;

                if (expert.ChatsToday <= chatsToday)
                    expert.ChatsToday = chatsToday;
                else
                    Log.Warn(
                        $"Expert {expertId} current chats local: {expert.ChatsToday}, updating to {chatsToday} failed - local value is larger");
            }
            catch (Exception ex)
            {
                Log.Error($"Exception in {ex.TargetSite.Name}", ex);
            }
        }

        /// <summary>
        /// Send standard canned reply
        /// </summary>
        /// <param name="sessionGuid"></param>
        /// <param name="standardReplyId"></param>
        private void SendStandardReply(string sessionGuid, int standardReplyId)
        {
            // Sends a stored reply by ID, blocking until the send completes. A missing queue or
            // unknown session only returns or logs.
            if (_queue == null)
                return;
            var session = _queue.SessionList.GetSession(sessionGuid);
            if (session == null)
            {
                Log.Warn($"No session with guid {sessionGuid}");
                return;
            }

            session.SendStandardReply(standardReplyId).Wait();
        }

        /// <summary>
        /// Sends the custom standard reply.
        /// </summary>
        /// <param name="sessionGuid">The session unique identifier.</param>
        /// <param name="replyText">The reply text.</param>
        /// <param name="replyId">The reply identifier.</param>
        private void SendCustomStandardReply(string sessionGuid, string replyText, int replyId)
        {
            // Like SendStandardReply, but passes the edited text together with the original reply
            // ID.
            if (_queue == null)
                return;
            var session = _queue.SessionList.GetSession(sessionGuid);
            if (session == null)
            {
                Log.Warn($"No session with guid {sessionGuid}");
                return;
            }

            session.SendCustomStandardReply(replyText, replyId).Wait();
        }

        /// <summary>
        /// Send a file from session to Seeker
        /// </summary>
        /// <param name="sessionGuid"></param>
        /// <param name="fileName"></param>
        /// <param name="fileUrl"></param>
        private void SendSessionFile(string sessionGuid, string fileName, string fileUrl)
        {
            // Sends a file by name and URL to the seeker, blocking until the send completes.
            if (_queue == null)
                return;
            var session = _queue.SessionList.GetSession(sessionGuid);
            if (session == null)
            {
                Log.Warn($"No sesion with guid {sessionGuid}");
                return;
            }

            Log.Debug($"Trying to send session file {fileName} To session: {sessionGuid}");

            session.SendFileToSeeker(fileName, fileUrl).Wait();
        }

        /// <summary>
        /// Applies routing settings from the command with fallbacks: seeker timeout 0, expert
        /// accept 30, wait interval 10 when a value is null. Rollover becomes null when absent or
        /// negative, so -1 gives null and 4 gives 4.
        /// </summary>
        private void UpdateQueueRouting(QueueRoutingArgs args)
        {
            if (_queue == null)
                return;
            // updating queue routing

            EventQueue.Instance.PostEvent(new QueueSettingsChanged(_queueId));
            _queue.RolloverQueueID = (args.RolloverQueueId != null && args.RolloverQueueId >= 0) ? args.RolloverQueueId.Value : (int?)null;
            _queue.Routing.SeekerTimeOutSeconds = args.SeekerTimeoutSeconds ?? 0;
            _queue.Routing.ExpertTimeOutSeconds = args.ExpertAcceptSeconds ?? 30;
            _queue.SeekerNotificationInterval = args.WaitMessageInterval ?? 10;
            _queue.RoutingTagMenuSettings.RoutingTags = args.RoutingTags;
            _queue.Routing.FifoRouting = args.FifoRouting;
            _queue.Routing.RoutingOptions = args.RoutingOptions;
            // WebUIOnly is derived from the WebUsersOnly flag in the same routing options.
            _queue.Routing.WebUIOnly = args.RoutingOptions.HasFlag(RoutingOptions.WebUsersOnly);

            // The Teams channel, deflection mode and default service URL come from stored settings
            // for the queue, not from the command.
            var settings = QueueData.Instance.GetRoutingSettingsForQueue(_queueId);

            // A null stored channel leaves the previous channel in place.
            if (settings.TeamsChannel != null)
            {
                _queue.Routing.TeamsChannel = settings.TeamsChannel;
                // Refreshes the channel's Teams ID on the thread pool, passing true. Errors are
                // logged inside the work item.
                ThreadPool.QueueUserWorkItem(async state =>
                {
                    try
                    {
                        await _queue.Routing.TeamsChannel.TeamPrimaryChannelTeamsId(true);
                    }
                    catch (Exception ex)
                    {
                        Log.Error($"Exception in {nameof(UpdateQueueRouting)}(): {ex.Message}", ex);
                    }
                });
            }

            _queue.Routing.AutoDeflectionMode = (DeflectionMode)settings.AutoDeflectionMode;
            _queue.Routing.DefaultServiceUrl = settings.DefaultServiceUrl;

            // check if the routing configuration changed
            var parsed = RoutingUtils.ParseRoutingParameters(args.RouteMethod, args.RouteByPriority);
            // Routing method and priority flag are parsed into a strategy that the queue applies
            // last, after all other routing fields are set.
            _queue.UpdateRoutingStrategy(parsed);
        }

        /// <summary>
        /// Update Queue Routing Menu
        /// </summary>
        /// <param name="showRoutingMenuLyncClient"></param>
        /// <param name="showRoutingMenuWebClient"></param>
        /// <param name="routingTagMenuTimeout"></param>
        private void UpdateQueueRoutingMenu(bool showRoutingMenuLyncClient, bool showRoutingMenuWebClient, int routingTagMenuTimeout)
        {
            // Updates the routing tag menu visibility per client type and the menu timeout, after
            // posting a settings-changed event.
            if (_queue == null)
                return;
            // updating routing settings
            EventQueue.Instance.PostEvent(new QueueSettingsChanged(_queueId));
            _queue.RoutingTagMenuSettings.ShowRoutingTagMenuLyncClient = showRoutingMenuLyncClient;
            _queue.RoutingTagMenuSettings.ShowRoutingTagMenuWebClient = showRoutingMenuWebClient;
            _queue.RoutingTagMenuSettings.RoutingTagMenuTimeout = routingTagMenuTimeout;
        }

        /// <summary>
        /// Turn on virtual agents for the queue
        /// </summary>
        private void TurnOnVirtualAgentsForQueue()
        {
            // Loads virtual agents, then matches them to this queue's plugin manager. Start also
            // calls this when virtual agents are enabled in settings.
            if (_queue == null)
            {
                Log.Error($"Unable to set global virtual agent status for queue {_queueId}. IMQueue is null.");
                return;
            }

            try
            {
                Log.Debug("Loading virtual agents for queue");
                _queue.ExtensionManager.LoadVirtualAgents();

                Log.Debug("Updating virtual agents matched in queue's Extension Manager");
                _queue.ExtensionManager.MatchPluginManagerToVAs(_queueId);
                Log.Debug("Finished loading and updating virtual agents");
            }
            catch (Exception ex)
            {
                Log.Error($"Exception in {ex.TargetSite.Name}", ex);
            }
        }

        /// <summary>
        /// Turn off virtual agents for queue
        /// </summary>
        private void TurnOffVirtualAgentsForQueue()
        {
            // Turns virtual agents off and blocks until done. This call has no catch, so its
            // exceptions reach the IPC event that raised it.
            if (_queue == null)
            {
                Log.Error($"Unable to set global virtual agent status for queue {_queueId}. IMQueue is null.");
                return;
            }

            _queue.ExtensionManager.TurnOffVirtualAgents().Wait();
        }

        /// <summary>
        /// Update virtual agents for queue
        /// </summary>
        private void UpdateVirtualAgentsForQueue()
        {
            // Re-matches virtual agents to the plugin manager, then updates the queue's bots.
            // Errors are logged.
            if (_queue == null)
            {
                Log.Error($"Unable to update virtual agents for queue {_queueId}. IMQueue is null.");
                return;
            }

            try
            {
                Log.Debug("Updating virtual agents matched in queue's Extension Manager");
                _queue.ExtensionManager.MatchPluginManagerToVAs(_queueId);

                _queue.UpdateBots();
            }
            catch (Exception ex)
            {
                Log.Error($"Exception in {ex.TargetSite.Name}", ex);
            }
        }

        /// <summary>
        /// Update expert list
        /// </summary>
        private void UpdateExpertList()
        {
            // Posts a settings-changed event and reloads the expert list, but only when a queue is
            // running.
            if (_queue != null)
            {
                EventQueue.Instance.PostEvent(new QueueSettingsChanged(_queueId));
                _queue.UpdateExpertList();
            }
        }

        /// <summary>
        /// Acknowledges QueueHealth Check
        /// </summary>
        private void Heartbeat()
        {
            // Answers a heartbeat. Without a queue, only Process is reported as Bad. Otherwise
            // Process and SignalR are OK and the five component checks fill their fields by ref.
            QueueHealthMonitor hm;
            if ( _queue == null)
            {
                hm = new QueueHealthMonitor(_queueId, null) {Process = HealthStatus.Bad("Queue process is running, but queue is not running")};
                _client.AckHeartbeat(_queueId, hm);
                return;
            }

            hm = new QueueHealthMonitor(_queueId, _queue.QueueName)
            {
                Process = HealthStatus.OK(),
                SignalR = HealthStatus.OK()
            };

            // Labels each check with the queue's ID and name, for example "Queue 7 (Support)
            // Routing".
            var queueName = $"{_queue.ID} ({_queue.QueueName})";
            hm.RunHealthCheck(Routing, $"Queue {queueName} Routing", ref hm.Routing);
            hm.RunHealthCheck(IMConnection, $"Queue {queueName} IM Connection", ref hm.IMConnection);
            hm.RunHealthCheck(Alerting, $"Queue {queueName} Alerting", ref hm.Alerting);
            hm.RunHealthCheck(Scheduler, $"Queue {queueName} Scheduler", ref hm.Scheduler);
            hm.RunHealthCheck(Smtp, $"Queue {queueName} SMTP service", ref hm.Smtp);
            // With no SMTP server configured, the Smtp check passes, and Details records why.
            if (string.IsNullOrEmpty(ChimeSettings.Smtp.SmtpServer))
                hm.Smtp.Details = "SMTP server settings are not configured";

            _client.AckHeartbeat(_queueId, hm);
        }

        /// <summary>
        /// These checks read _queue without a null test; Heartbeat calls them only after confirming
        /// a queue exists.
        /// </summary>
        bool Routing() => _queue.HealthMonitor_Routing();
        bool IMConnection() => _queue.QueueListener.Running;
        bool Alerting() => _queue.AlertManager.CheckHealth();
        bool Scheduler() => _queue.Scheduler.Running;
        /// <summary>
        /// With a server configured, passes only when the SMTP helper exists and is running. With
        /// none configured, it returns true.
        /// </summary>
        bool Smtp() => !String.IsNullOrEmpty(ChimeSettings.Smtp.SmtpServer) ? ((!string.IsNullOrEmpty(ChimeSettings.Smtp.SmtpServer)) && (_queue.SmtpHelper != null) && _queue.SmtpHelper.Running) : true;


        #endregion
    }
    #endregion
}
