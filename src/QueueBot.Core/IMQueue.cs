/*
 * Runs one chat queue from a queue record. The constructor builds the queue's info, routing
 * settings, listener, expert list, router, scheduler, alert manager and SMTP helper, in an order
 * where each part can read what the earlier ones set up. Start checks the license and router
 * settings, then starts the listener, the scheduler and the alert manager. The listener's seeker
 * requests become sessions that are started, added to the session list and wired to SessionEnded,
 * which may email transcripts before it removes the session. Online state is kept in the shared
 * QueueInfo and set through SetOnline, and UpdateQueueAvailability decides it from the schedule,
 * always-on mode and expert availability.
 */
namespace QueueBot.Core
{
    #region References

    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Text;
    using System.Threading.Tasks;

    using log4net;

    using QueueBot.Base;
    using QueueBot.Core.TextResources;
    using QueueBot.Interfaces;
    using QueueBot.Routing;
    using QueueBot.Teams;
    using QueueBot.VirtualAgents;

    using Chime.Settings;
    using Chime.Enums;
    using Chime.Utils;
    using DataLayer;
    using DataLayer.DTOs;
    using DataLayer.DTOs.Alert;
    using DataLayer.DTOs.Dashboard;
    using DataLayer.DTOs.Queue;
    using DataLayer.DTOs.Report;
    using DataLayer.Eventing;

    using global::QueueBot.Interfaces;
    using QueueInfo = global::QueueBot.Interfaces.QueueInfo;

    #endregion

    /// <summary>
    /// Dispose releases only the SMTP helper; the listener, router, scheduler, alert manager and
    /// templater are shut down by Stop.
    /// </summary>
    internal class IMQueue : IIMQueue, IDisposable
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private readonly string _queueUri;
        /// <summary>
        /// May be null, which IsLicensed reports as unlicensed and which leaves MaxExperts at
        /// int.MaxValue; SetLicense replaces it while the queue exists.
        /// </summary>
        private LicenseKey _licenseKey;

        /// <summary>
        /// Keyed by session GUID; OnNewContextWindowTabsProvided writes entries and
        /// GetCustomTabsForSession reads them, and a later set of tabs for the same session
        /// replaces the earlier one.
        /// </summary>
        private readonly Dictionary<string, List<ContextWindowTab>> _customTabs = new Dictionary<string, List<ContextWindowTab>>();

        private readonly ChatTranscriptFormatter _chatTranscriptFormatter;
        /// <summary>
        /// Set by Dispose(bool) so that repeated Dispose calls release the SMTP helper once.
        /// </summary>
        private bool _disposed;

        #region metadata

        #region Queue and Server Status change events

        public event EventHandler<QueueStateChangedEventArgs> QueueOnlineStateChanged;

        /// <summary>
        /// The logging call has its own try block, so a failure while logging the availability
        /// change still lets subscribers receive the event.
        /// </summary>
        private void OnQueueOnlineStateChanged(bool queueOnline, QueueAvailabilityChangeReason reason)
        {

            try
            {
                SessionLoggingData.Instance.LogQueueAvailability(this.ID, queueOnline, reason);
            }
            catch (Exception e)
            {
                Log.Error($"Exception in {e.TargetSite.Name}", e);
            }

            // The ?. means nothing is raised when there are no subscribers; the event carries only
            // the new state and the queue ID, not the reason.
            this.QueueOnlineStateChanged?.Invoke(this, new QueueStateChangedEventArgs { Online = queueOnline, QueueID = this.ID });
        }

        public event EventHandler<ExpertConcurrentSeekerChangedEventArgs> ExpertConcurrentSeekersChanged;

        public void OnExpertConcurrentSeekersChanged(ExpertConcurrentSeekerChangedEventArgs e)
        {
            this.ExpertConcurrentSeekersChanged?.Invoke(this, e);
        }

        public event EventHandler<ExpertChatsTodayChangedEventArgs> ExpertChatsPerDayChanged;

        public void OnChatsPerDayChanged(int id, int chatsToday)
        {
            // Forwards a per-expert count of today's chats to subscribers without storing it in
            // this class.
            this.ExpertChatsPerDayChanged?.Invoke(this, new ExpertChatsTodayChangedEventArgs { ExpertId = id, ChatsToday = chatsToday });
        }

        /// <summary>
        /// Returns the stored list itself for a known session, so callers share that instance; for
        /// an unknown session it returns a new empty list that is not stored. A null sessionId
        /// makes Dictionary.ContainsKey throw ArgumentNullException.
        /// </summary>
        public List<ContextWindowTab> GetCustomTabsForSession(string sessionId)
        {
            if (this._customTabs.ContainsKey(sessionId))
            {
                return this._customTabs[sessionId];
            }
            else
            {
                return new List<ContextWindowTab>();
            }
        }

        public event EventHandler<NewContextWindowTabsArgs> NewContextWindowTabsProvided;

        /// <summary>
        /// Occurs when we get custom tabs from a routing map. 
        /// </summary>
        public void OnNewContextWindowTabsProvided(string sessionGuid, List<ContextWindowTab> customTabs)
        {
            // The indexer adds or overwrites, so tabs delivered twice for one session do not
            // throw.
            this._customTabs[sessionGuid] = customTabs;
            this.NewContextWindowTabsProvided?.Invoke(this, new NewContextWindowTabsArgs { SessionGuid = sessionGuid, CustomTabs = customTabs });
        }

        public event EventHandler<NewSeekerQuestionArgs> NewSeekerQuestionProvided;

        /// <summary>
        /// Occurs when we get a new question from a routing map webhook.
        /// </summary>
        public void OnNewSeekerQuestionProvided(string sessionGuid, string newQuestion)
        {
            // The new question is only passed on to subscribers; this class keeps no copy of it.
            this.NewSeekerQuestionProvided?.Invoke(this, new NewSeekerQuestionArgs { SessionGuid = sessionGuid, NewQuestion = newQuestion });
        }

        public event EventHandler<FatalQueueErrorEventArgs> FatalQueueError;

        private void OnFatalQueueError(string errorMessage)
        {
            // Includes ID, URI and name so a handler can tell which queue failed without holding a
            // reference to it.
            this.FatalQueueError?.Invoke(this, new FatalQueueErrorEventArgs { ErrorMessage = errorMessage,QueueID = ID, QueueURI = QueueUri, QueueName = QueueName});
        }

        #endregion

        #region IQueue

        public int ID
        {
            get
            {
                // ID and QueueName read through Info, which is why the constructor creates Info
                // before anything that uses them.
                return this.Info.ID;
            }
        }

        public string QueueUri
        {
            get
            {
                return this._queueUri;
            }
        }

        public string QueueName
        {
            get
            {
                return this.Info.QueueName;
            }
        }

        public string Description
        {
            get;
            set;
        }

        public bool Online
        {
            get
            {
                return Info.Online;
            }
        }

        /// <summary>
        /// The change test runs before the assignment, so the event and the expert dump happen only
        /// on a real transition. Example: Online is true and value is false, so stateChanged is
        /// true, the experts are logged at Warn, and subscribers get Online = false. Calling it
        /// again with false logs and raises nothing.
        /// </summary>
        public void SetOnline(bool value, QueueAvailabilityChangeReason reason)
        {
            bool stateChanged = this.Info.Online != value;
            this.Info.Online = value;

            if (stateChanged)
            {
                ExpertList.DebugLogExperts(value ? LogLevel.Debug : LogLevel.Warn);
                this.OnQueueOnlineStateChanged(this.Info.Online, reason);
            }
        }

        public string ExpertUrl { get; set; }

        public bool SendChatTranscriptToSeeker { get; set; }

        public bool SendChatTranscriptsByDefault { get; set; }

        /// <summary>
        /// Tests only that a key was parsed; expiry is checked separately in
        /// TryValidateQueueSettingsBeforeStart.
        /// </summary>
        public bool IsLicensed
        {
            get
            {
                return this._licenseKey != null;
            }
        }

        public DateTime StartTime { get; private set; }

        public int? RolloverQueueID { get; set; }

        /// <summary>
        /// Looked up on every read rather than cached. The constructor stores -1 when the record
        /// has no rollover queue, and this getter turns any value of 0 or less into null.
        /// </summary>
        public QueueStatus RolloverQueue
        {
            get
            {
                try
                {
                    return (!this.RolloverQueueID.HasValue || this.RolloverQueueID.Value <= 0) ? null : DashboardData.Instance.GetQueueStatus(this.RolloverQueueID.Value);
                }
                catch (ArgumentException arg)
                {
                    // An ArgumentException from the dashboard lookup is logged and read as "no
                    // rollover queue" instead of reaching the caller.
                    Log.Error($"Exception in {arg.TargetSite.Name}", arg);
                    return null;
                }
            }
        }

        public ISessionList SessionList { get; }
        public IExpertList ExpertList { get; }
        public IQueueListener QueueListener { get; }
        public IQueueTextResourceTemplater QueueTextResourceTemplater { get; private set; }

        public IQueueScheduler Scheduler { get; private set; }


        #region Alerts

        public IAlertManager AlertManager { get; private set; }

        public RoutingTagMenuSettings RoutingTagMenuSettings { get; set; }

        public int SeekerNotificationInterval { get; set; }

        #endregion

        public IExtensionManager ExtensionManager { get; }

        #region Routing

        public QueueRoutingSettings Routing { get; }

        #endregion

        #region External bot integration

        // this is a copy of previously saved external bot definitions
        public List<BotInfo> Bots
        {
            get;
            set;
        }

        // how long to wait for bots to acknowledge interactions with agents
        public int BotInactivityTimeoutSeconds
        {
            get;
            set;
        }

        // what to do when a bot doesn't respond to new information
        public string BotInactivityAction
        {
            get;
            set;
        }

        #endregion

        #endregion IQueue

        public QueueInfo Info { get; }

        /// <summary>
        /// Decides the expert chat URL in three steps: null when enableCWE is false, the configured
        /// expertUrl when it is non-empty, and otherwise a URL built from the web server FQDN.
        /// Example: with enableCWE true and an empty expertUrl, Path.Combine joins the FQDN,
        /// Globals.BaseDir, "Session", "QueueSession" and queueUri, and every backslash is then
        /// replaced by "/", so the result uses URL separators even where Path.Combine used
        /// backslashes.
        /// </summary>
        internal static string DetermineExpertUrl(bool enableCWE, string expertUrl, string queueUri)
        {
            if (!enableCWE)
            {
                return null;
            }

            if (!string.IsNullOrEmpty(expertUrl))
            {
                return expertUrl;
            }
            else
            {
                // default behavior
                var baseUrl = Chime.Settings.ChimeSettings.WebServer.GetFQDN();

                // we serve up the expert chat interface from the queue URI directory as intended/documented
                return Path.Combine(baseUrl, Globals.BaseDir, "Session", "QueueSession", queueUri).Replace("\\", "/");
            }
        }

        /// <summary>
        /// Order matters here. Info must exist before ID and QueueName are read, the templater
        /// before the router, the listener before the expert list, and the expert list before the
        /// router and the transcript formatter. A null queueDef throws before anything is built.
        /// </summary>
        internal IMQueue(QueueRecord queueDef)
        {
            if (queueDef == null)
            {
                throw new ArgumentNullException("queueDef");
            }

            // get the login alias for this queue
            QueueLoginCredentials credentials = AlertData.Instance.GetLoginCredentialsForQueue(queueDef.QueueID);
            // The same credentials are used again below when the listener is created.
            this.Info = new QueueInfo(queueDef, credentials);

            this.Routing = new QueueRoutingSettings(queueDef);
            this.ExtensionManager = new ExtensionManager(this);

            this._queueUri = queueDef.ChannelUri;

            this.SeekerNotificationInterval = queueDef.SeekerNotificationInterval;
            // -1 is the "none" value that RolloverQueue treats as no rollover queue.
            this.RolloverQueueID = queueDef.RolloverQueueID.GetValueOrDefault(-1);
            this.Description = queueDef.Description;

            this._licenseKey = LicenseKey.Parse(queueDef.LicenseKey);
            // With no parsed license the expert limit is int.MaxValue, so the count is not capped
            // here.
            this.Info.MaxExperts = this._licenseKey?.NumberExpertsProvisioned ?? int.MaxValue;

            this.QueueTextResourceTemplater =
                new QueueBot.Core.TextResources.QueueTextResourceTemplater(
                    EngineData.Instance.GetTextResource(ID));

            this.ExpertUrl = DetermineExpertUrl(queueDef.EnableCWE, queueDef.ExpertUrl, this.QueueUri);

            this.SessionList = new SessionList(this.Info);
            List<QueueLoginCredentials> aliases = AlertData.Instance.GetAliasesFor(this.ID);
            // The factory's result is null-checked, so the seeker-request handler is attached only
            // when a listener exists; the expert list is given the listener either way.
            this.QueueListener = QueueListenerFactory.Create(this, credentials, aliases);
            if (this.QueueListener != null)
            {
                this.QueueListener.SeekerRequestReceived += this.SessionInitiated;
            }

            this.ExpertList = new ExpertList(this.Info, this.QueueListener, null);

            this.ExpertList.Initialize(queueDef.QueueExperts);

            // make a router
            this.Router = new ExpertRouter(
                this.Info,
                this.Routing,
                this.ExpertList,
                this.SessionList,
                this.QueueTextResourceTemplater);

            // The stored routing strategy integer is cast straight to RouteMethods.
            Router.SetRoutingMethod((RouteMethods)queueDef.RoutingStrategy);

            this.Scheduler = new QueueScheduler(this, EngineData.Instance.GetScheduleForQueue(ID));

            // When alerting is not licensed, a NoAlertManager is used instead of null, so Start
            // and Stop can call AlertManager without null checks.
            if (this._licenseKey != null && this._licenseKey.AlertingEnabled)
            {
                // Only start Alert Manager if license has alerting enabled
                AlertManager = new AlertManager(this);
            }
            else
            {
                Log.Info("Queue not licensed for AlertManager functionality");
                AlertManager = new NoAlertManager();
            }

            this.SendChatTranscriptToSeeker = queueDef.SendChatTranscript;
            this.RoutingTagMenuSettings = new RoutingTagMenuSettings(queueDef);

            this.SendChatTranscriptsByDefault = queueDef.SendChatTranscriptByDefault;
            this._chatTranscriptFormatter = new ChatTranscriptFormatter(this.QueueName, this.ExpertList);


            // Runs last because it reads ID, which comes from Info, and it loads the queue
            // definition again from EngineData.
            InitializeSmtpHelper();

            // cache bots
            this.Bots = queueDef.Bots;
            this.BotInactivityTimeoutSeconds = queueDef.BotInactivityTimeoutSeconds;
            this.BotInactivityAction = queueDef.BotInactivityAction;
        }

        /// <summary>
        /// Public so SMTP settings can be reloaded. Global SMTP settings are the default, and a
        /// queue set to use its dispatcher email replaces the user, sender and password with its
        /// own. If host, user or password is empty, the current helper is left as it is and only a
        /// warning is logged.
        /// </summary>
        public void InitializeSmtpHelper()
        {
            // Get SMTP parameters
            QueueRecord queue = EngineData.Instance.GetQueueDefinition(this.ID);
            string host = ChimeSettings.Smtp.SmtpServer;
            int port = ChimeSettings.Smtp.SmtpPort;
            bool useSsl = ChimeSettings.Smtp.SmtpUseSSL;
            string user = ChimeSettings.Smtp.SmtpUsername;
            string from = ChimeSettings.Smtp.SmtpSenderAddress;
            string password = ChimeSettings.Smtp.SmtpPasswordClear;

            // Comparing with true means only an explicit true switches to the dispatcher account.
            if (queue.UseDispatcherEmail == true)
            {
                user = queue.DispatcherEmail;
                from = queue.DispatcherEmail;
                password = queue.Password;
            }

            // Port and sender address are not checked here; only host, user and password must be
            // non-empty.
            if (!string.IsNullOrEmpty(host) && !string.IsNullOrEmpty(user) && !string.IsNullOrEmpty(password))
            {
                // The old helper is stopped, drained of pending mail and disposed before it is
                // replaced, so queued emails are not dropped when settings change.
                if (this.SmtpHelper != null)
                {
                    this.SmtpHelper.Running = false;
                    this.SmtpHelper.WaitForAllPendingEmails();
                    this.SmtpHelper.Dispose();
                }

                this.SmtpHelper = new SmtpHelper(host, port, user: user, pass: password, senderAddress: from, useSSL: useSsl);
                Log.Debug($"New SMTPHelper with username {user} for queue {this.ID}");
            }
            else
            {
                Log.Warn($"SMTP settings not valid, queue {this.QueueName} cannot send email");
            }
        }

        /// <summary>
        /// The new schedule is fetched before the old scheduler is stopped, so a failing fetch
        /// leaves the current scheduler running. After the new scheduler starts, AlwaysOn is
        /// refreshed from the queue definition and availability is worked out again with the new
        /// schedule. All exceptions are logged and not rethrown.
        /// </summary>
        public async Task ReloadSchedule()
        {
            try
            {
                ScheduleRecord updatedSchedule = EngineData.Instance.GetScheduleForQueue(this.ID);

                Log.Info("Reloading schedule for queue " + this.QueueName);
                this.Scheduler.Stop();
                this.Scheduler = null;
                this.Scheduler = new QueueScheduler(this, updatedSchedule);
                await this.Scheduler.Start();
                Log.Info("Succesfully reloaded schedule for queue " + this.QueueName);

                QueueRecord queue = EngineData.Instance.GetQueueDefinition(this.ID);
                this.Routing.AlwaysOn = queue.AlwaysOn;

                Log.Info("Forcing presence refresh");
                this.UpdateQueueAvailability();
            }
            catch (Exception ex)
            {
                Log.Error($"Exception in {ex.TargetSite.Name}", ex);
            }
        }

        /// <summary>
        /// Validates queue settings before start
        /// </summary>
        /// <param name="result"></param>
        /// <returns></returns>
        private bool TryValidateQueueSettingsBeforeStart(out QueueStartValidationResult result)
        {
            result = null;

            // Check Expiration date in the license to make sure it hasn't expired
            if (IsLicensed == false || this._licenseKey.ExpirationDate.Date < DateTime.UtcNow.Date)
            {
                Log.Warn("License for queue " + this.QueueName + " has expired");
                result = new QueueStartValidationResult()
                {
                    Subject = "Unable to start Queue - Expired License",
                    Message = $"Unable to start queue {this.QueueName}\r\nLicense expired on {this._licenseKey?.ExpirationDate}",
                };

                return false;
            }

            // The router fills result with its own subject and message when its settings are
            // invalid.
            if (!this.Router.ValidateSettings(out result))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Steps run in order: validate, clear old sessions, log initial availability, start the
        /// listener, then the scheduler, StartTime and the alert manager. A validation failure
        /// emails the result, stops the router and throws. A listener-start failure emails the
        /// error, stops the router and rethrows, so the scheduler and alert manager are not started
        /// and StartTime is not set.
        /// </summary>
        public async Task Start()
        {
            // Validate queue before starting - if invalid, throw and send notification
            if (!this.TryValidateQueueSettingsBeforeStart(out var queueStartValidationResult))
            {
                SmtpErrorNotifier.SendErrorMessage(queueStartValidationResult.Subject, queueStartValidationResult.Message);

                this.Router?.Stop();
                throw new InvalidOperationException(queueStartValidationResult.Message);
            }

            // Start queue
            Log.Info("Starting queue: " + QueueName + ", channel: " + this._queueUri);
            try
            {
                // Clears this queue's old sessions using the current UTC time.
                AdminData.Instance.ClearOldSessions(ID, DateTime.UtcNow);
                
                // Only logs the starting availability and does not change Info.Online: always-on
                // queues are logged online, and all others are logged offline.
                if(this.Routing.AlwaysOn)
                    SessionLoggingData.Instance.LogQueueAvailability(ID, true, QueueAvailabilityChangeReason.AlwaysOnMode);
                else
                    SessionLoggingData.Instance.LogQueueAvailability(ID, false, QueueAvailabilityChangeReason.QueueStart);

                // Forwards the listener's alias events to this queue's AliasStateChanged
                // subscribers.
                this.QueueListener.AliasStateChanged += (sender, args) => { this.OnAliasStateChanged(args); };
                await this.QueueListener.Start();

                if (ChimeSettings.Debug.FlakyQueueStartup)
                {
                    // testing: randomly disconnect queue after successful startup
                    if (DateTime.Now.Ticks % 2 == 0)
                    {
                        OnFatalQueueError("testing disconnects");
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error($"Exception in {e.TargetSite.Name}", e);

                // Use the first inner exception
                if (e is AggregateException && e.InnerException != null)
                { 
                    e = e.InnerException;
                }

                SmtpErrorNotifier.SendErrorMessage("Unable to start Queue", $"Unable to start queue {QueueName}\r\nError: {e?.Message}\r\n{e.StackTrace}");

                // cleanup any residual queue connections like teams presence
                this.Router?.Stop();

                throw;          // rethrow - don't finish startup
            }

            // The scheduler starts only after the listener started without error.
            await this.Scheduler.Start();
            Log.Info("Queue started: " + this.QueueName);
            this.StartTime = DateTime.UtcNow;

            await this.AlertManager.Start();
        }
        /// <summary>
        /// Each shutdown step after session disconnect has its own try block, so a failure in one
        /// step is logged and later steps still run. An exception from DisconnectAllSessions, or
        /// from the logging and templater steps, goes to the outer catch, which logs a warning and
        /// skips every step after it. Stop does not rethrow.
        /// </summary>
        public async Task Stop()
        {
            // Stop queue
            Log.Info($"Stopping queue {QueueName}");
            try
            {
                // Sessions are disconnected first, while the listener and router are still
                // running.
                await this.SessionList.DisconnectAllSessions();

                List<ExpertStatusChangedEventArgs> expertsLoggedOff;
                try
                {
                    Log.Debug($"Stopping Scheduler for queue {this.QueueName}");
                    this.Scheduler.Stop();
                    Log.Debug($"Scheduler stopped for queue {this.QueueName}");
                }
                catch (Exception e)
                {
                    Log.Error($"Exception in {e.TargetSite.Name}", e);
                }

                ShutdownAlertManager();


                try
                {
                    Log.Debug($"Stopping QueueListener for queue {this.QueueName}");
                    await this.QueueListener.Stop();
                    Log.Debug($"QueueListener stopped for queue {this.QueueName}");
                }
                catch (Exception e)
                {
                    Log.Error($"Exception in {e.TargetSite.Name}", e);
                }

                try
                {
                    Log.Debug($"Stopping _expertRouter for queue {this.QueueName}");
                    this.Router.Stop();
                    Log.Debug($"Stopped _expertRouter for queue {this.QueueName}");
                }
                catch (Exception e)
                {
                    Log.Error($"Exception in {e.TargetSite.Name}", e);
                }

                // Mail is stopped and drained before disposal, so transcripts queued by the
                // session disconnects above can still finish.
                if (this.SmtpHelper != null)
                {
                    this.SmtpHelper.Running = false;
                    Log.Debug($"Queue {this.QueueName}: waiting for pending emails to complete");
                    this.SmtpHelper.WaitForAllPendingEmails();
                    this.SmtpHelper.Dispose();
                    Log.Debug($"_smtpHelper destroyed for queue {this.QueueName}");
                }

                Log.Debug($"Logging all experts as unavailable in queue {this.QueueName}");

                // Log out any experts still logged on
                expertsLoggedOff = this.ExpertList.AllExperts.Select(e => new ExpertStatusChangedEventArgs(this.ID, e.ID, false, PresenceAvailability.Offline)).ToList();

                SessionLoggingData.Instance.LogAvailabilityEventsInQueue(expertsLoggedOff);

                // Stop logs the queue offline directly and does not go through SetOnline, so
                // QueueOnlineStateChanged is not raised here.
                SessionLoggingData.Instance.LogQueueAvailability(this.ID, false, QueueAvailabilityChangeReason.QueueStop);

                this.QueueTextResourceTemplater.Dispose();

                Log.Info($"Queue Stopped: {QueueName}");
            }
            catch (Exception e)
            {
                Log.Warn($"Error stopping queue {QueueName}", e);
            }

        }

        /// <summary>
        /// Errors are logged and swallowed so that Stop continues with the listener and router.
        /// </summary>
        private void ShutdownAlertManager()
        {
            try
            {
                Log.Debug($"Stopping _alertManager for queue {this.QueueName}");
                this.AlertManager.Stop();
                Log.Debug($"_alertManager stopped for queue {this.QueueName}");
            }
            catch (Exception e)
            {
                Log.Error($"Exception in {e.TargetSite.Name}", e);
            }
        }

        /// <summary>
        /// Reloads the experts and then works out availability again, since the new list may add or
        /// remove the only available expert. Exceptions are logged, not rethrown.
        /// </summary>
        public void UpdateExpertList()
        {
            try
            {
                this.ExpertList.UpdateExpertList();
                this.UpdateQueueAvailability();
            }
            catch (Exception e)
            {
                Log.Error($"Exception in {e.TargetSite.Name}", e);
            }

        }

        /// <summary>
        /// The fetch is outside the try block, so a failure there reaches the caller. The new
        /// templater is built before the old one is disposed, and if either step throws, the old
        /// templater is put back. The router always receives whichever templater the queue holds
        /// afterwards.
        /// </summary>
        public void UpdateTextResource()
        {
            QueueTextResource textResource = EngineData.Instance.GetTextResource(this.ID);
            Log.Debug($"Updating text resources for queue: {this.QueueName}");
            IQueueTextResourceTemplater oldTemplater = this.QueueTextResourceTemplater;
            try
            {
                this.QueueTextResourceTemplater = new TextResources.QueueTextResourceTemplater(textResource);
                oldTemplater.Dispose();
            }
            catch (Exception e)
            {
                Log.Error($"Exception in {e.TargetSite.Name}", e);
                this.QueueTextResourceTemplater = oldTemplater;
            }

            this.Router.Templater = this.QueueTextResourceTemplater;
        }

        #endregion

        #region DataLayer.IQueue

        #region ExpertEvents



        /// <summary>
        /// Runs when a session's call ends. It tells the listener first, then logs wait and
        /// connected times. Transcripts go out only when ConnectedTime is above zero: a seeker copy
        /// when any of the three transcript flags is set and the seeker address is valid, and a
        /// queue copy when the queue email is valid. Example: a seeker who left before connecting
        /// has ConnectedTime zero, gets no email, and the session is still removed.
        /// </summary>
        private void SessionEnded(object sender, SessionEndedEventArgs e)
        {
            QueueListener.OnSessionEnded(e.SessionID);

            StringBuilder stats = new StringBuilder();

            stats.Append($"\nDumping conversation stats for Queue {QueueName} Session {e.SessionID}\n");
            stats.Append("\tChat ended, started at " + e.SessionStartTimeUtc.ToShortTimeString() + "\n");

            stats.Append($"\tWait time {e.WaitTime}, Connected time {e.ConnectedTime}\n");
            Log.Debug(stats.ToString());

            Log.Debug($"\nQueue {QueueName} Session {e.SessionID}\n\tSendChatTranscriptToSeeker: {SendChatTranscriptToSeeker}\n" +
                   $"\tSeekerEmailAddress: {e.SeekerEmailAddress} valid? {Chime.Utils.SmtpHelper.IsValidEmail(e.SeekerEmailAddress)}");

            if (e.ConnectedTime > TimeSpan.Zero)
            {
                if ((SendChatTranscriptToSeeker || e.SeekerRequestedEmailTranscript || SendChatTranscriptsByDefault)
                    && Chime.Utils.SmtpHelper.IsValidEmail(e.SeekerEmailAddress))
                {
                    SendChatTranscript(e.SeekerEmailAddress, e);
                }

                // Queue settings are read fresh for each ended session, so a changed queue email
                // applies at once.
                QueueSettings queueSettings = QueueData.Instance.GetQueueSettings(this.ID);
                if (!string.IsNullOrEmpty(queueSettings.QueueEmail) && Chime.Utils.SmtpHelper.IsValidEmail(queueSettings.QueueEmail))
                {
                    SendChatTranscript(queueSettings.QueueEmail, e);
                }
            }

            SessionList.Remove(e.SessionID);
        }

        /// <summary>
        /// Does nothing when the queue has no SMTP helper, meaning InitializeSmtpHelper found no
        /// valid settings. The sent or failed log follows the bool returned by SendEmailAsync.
        /// Exceptions are logged so that SessionEnded still removes the session.
        /// </summary>
        private void SendChatTranscript(string recipient, SessionEndedEventArgs e)
        {
            int sessionID = e.SessionID;
            try
            {
                if (this.SmtpHelper != null)
                {
                    System.Net.Mail.MailMessage message = this._chatTranscriptFormatter.GenerateTranscript(recipient, e);
                    Log.Info($"Queue {this.QueueName} Session {sessionID}: Sending Chat transcript to {recipient}");
                    if (this.SmtpHelper.SendEmailAsync(message) == true)
                    {
                        Log.Info($"Queue {this.QueueName} Session {sessionID}: Chat transcript sent to {recipient}");
                    }
                    else
                    {
                        Log.Info($"Queue {this.QueueName} Session {sessionID}: Failed to send chat transcript");
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error($"Exception in {ex.TargetSite.Name}", ex);
            }
        }

        /// <summary>
        /// An async void event handler, so every exception is caught here; otherwise it would not
        /// reach the listener. The session is started before it is added to the list, and CallEnded
        /// is wired before KickOffSession, so an end raised while the call is being accepted still
        /// reaches SessionEnded. On any failure the seeker connection is aborted.
        /// </summary>
        private async void SessionInitiated(object sender, SeekerRequestReceivedEventArgs e)
        {
            try
            {
                Log.Info($"Queue {QueueName}: Call Received From: {e.Connection.SeekerUri}");

                ISession session = SessionFactory.CreateSession(e.Connection.SeekerUri, e.Connection, this);

                await session.Start();

                this.SessionList.Add(session);
                Log.Debug($"Session added {session.SessionGuid} {session.State}");

                // hook up session disconnect handler
                session.CallEnded += this.SessionEnded;

                // accept the call
                await session.KickOffSession();
            }
            catch (Exception ex)
            {
                await e.Connection.Abort();
                Log.Error($"Exception in {ex.TargetSite.Name}", ex);
            }
        }
        #endregion



        #endregion DataLayer.IQueue

        public bool HealthMonitor_Routing()
        {
            // Reports only the router's Running flag.
            return this.Router.Running;
        }


        public void UpdateRoutingStrategy(RouteMethods routingStrategy)
        {
            Log.Debug($"Attempting to switch to {routingStrategy}");
            // Switches routing at run time on the same router instance, without rebuilding it.
            this.Router.SetRoutingMethod(routingStrategy);
        }
        #region CIMInterfaces.IQueue Members

        /// <summary>
        /// SmtpHelper for this queue
        /// </summary>
        public ISmtpHelper SmtpHelper { get; private set; }

        /// <summary>
        /// Expert router for this queue
        /// </summary>
        public IExpertRouter Router { get; }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Standard dispose pattern. disposing is false only for a finalizer path, and then managed
        /// objects such as the SMTP helper are left alone.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (this._disposed)
            {
                return;
            }

            if (disposing)
            {
                this.SmtpHelper?.Dispose();
            }

            this._disposed = true;
        }

        /// <summary>
        /// Set license information for the queue.
        /// </summary>
        /// <param name="licenseID">The new license ID to use</param>
        public void SetLicense(int licenseID)
        {
            this._licenseKey = LicenseKey.Parse(QueueData.Instance.LicenceKeyByLID(licenseID));
            this.Info.MaxExperts = this._licenseKey?.NumberExpertsProvisioned ?? int.MaxValue;
        }

        /// <summary>
        /// re-grab bots from engine data after a configuration change
        /// </summary>
        public void UpdateBots()
        {
            Log.Debug($"Queue {QueueName}: Updating external bot definitions");
            QueueRecord queueRecord = EngineData.Instance.GetQueueDefinition(ID);
            // All three bot settings are replaced together from one fresh queue definition.
            this.Bots = queueRecord.Bots;
            this.BotInactivityTimeoutSeconds = queueRecord.BotInactivityTimeoutSeconds;
            this.BotInactivityAction = queueRecord.BotInactivityAction;
        }

        /// <summary>
        /// Re-evaluates whether the queue should be marked online / offline.
        /// Called when configuration changes, schedule task changes, some queue start operations
        /// </summary>
        public void UpdateQueueAvailability()
        {
            if (this.Scheduler.IsScheduled && this.Scheduler.ShouldBeOffline())
            {
                Log.Warn($"Making queue unavailable due to schedule - Setting Queue {QueueName} as Offline");
                this.SetOnline(false, QueueAvailabilityChangeReason.OffHoursLockout);
                return;
            }

            if (this.Routing.AlwaysOn)
            {
                Log.Info($"Queue is in always-on mode - Setting Queue {QueueName} as Online");
                this.SetOnline(true, QueueAvailabilityChangeReason.AlwaysOnMode);
                return;
            }

            if (this.Online && this.ExpertList.NoExpertsAvailable)
            {
                Log.Warn($"Making queue unavailable, no experts available - Setting Queue {QueueName} as Offline");
                this.SetOnline(false, QueueAvailabilityChangeReason.ExpertsUnavailable);
                return;
            }

            // there are cases where all experts could technically be available, but don't accept any more chats because of conversations per day
            // in this case we should disallow chat requests so sessions don't wait in chat completely randomly.

            if (this.ExpertList.AllExpertsMaxedForDay)
            {
                Log.Warn($"Making queue unavailable - all available agents are at their max conversations per day - Setting Queue {QueueName} as Offline");
                ExpertList.DebugLogExperts(LogLevel.Warn);
                this.SetOnline(false, QueueAvailabilityChangeReason.ExpertsMaxedForDay);
            }
            else if (!this.Online && this.ExpertList.AnyExpertsAvailable)
            {
                Log.Info($"Making queue available, agents are available - Setting Queue {QueueName} as Online");
                this.SetOnline(true, QueueAvailabilityChangeReason.ExpertAvailable);
            }
            else
            {
                // Reached when the queue is online with experts available, or offline with none,
                // so the value matches the current state and SetOnline raises nothing.
                var online = this.Online && this.ExpertList.AnyExpertsAvailable;
                
                Log.Debug($"refreshing queue availability - Setting Queue {QueueName} as {(online ? "Online" : "Offline")}");
                this.SetOnline(online, QueueAvailabilityChangeReason.ExpertAvailabilityUpdate);
            }
        }

        #endregion

        #region Alias
        /// <summary>
        /// Raised from the listener's alias events, which Start wires to OnAliasStateChanged.
        /// </summary>
        public event EventHandler<AliasStateEventArgs> AliasStateChanged;


        private void OnAliasStateChanged(AliasStateEventArgs e)
        {
            this.AliasStateChanged?.Invoke(this, e);
        }

        #endregion
    }
}
