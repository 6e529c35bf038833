/*
 * Drives IM delivery of queued alerts for one queue. A dedicated thread reads pending alerts from
 * AlertData, grouped by recipient, and asks the subclass for each recipient's presence. It then
 * splits recipients into signed-in and offline. Alerts for signed-in recipients are locked and
 * handed to per-recipient async send jobs, capped by MaxTasks, while offline recipients' alerts
 * are postponed. Each send creates a subclass-made handler, registered in QueuedAlerts by delivery
 * id so the AlertSent callback can find it and mark the alert sent or failed. A five-minute timer
 * separately emails expired alerts through the queue's SMTP helper.
 */
namespace QueueBot.Base
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.Net.Mail;
    using System.Reflection;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;
    using Chime.DirectoryServices;
    using Chime.Enums;
    using Chime.Settings;
    using Chime.Utils;
    using DataLayer;
    using DataLayer.DTOs.Alert;
    using QueueBot.Interfaces;

    public abstract class AlertManagerBase : IAlertManager
    {
        /// <summary>
        /// Multiplier on the configured parallelism; MaxTasks turns it into the cap on concurrent
        /// per-recipient send jobs.
        /// </summary>
        private const int AlertsPerAlertParallelism = 50;
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger("AlertLogger." + MethodBase.GetCurrentMethod().DeclaringType);
        private Timer _expiredAlertTimer;
        private bool _running;

        /// <summary>
        /// Active handlers keyed by delivery id. Filled just before each handler starts, read by
        /// AlertSent and DeliveryIdFor, removed on success or by RemoveQueuedAlert, and emptied by
        /// Stop. Concurrent because send tasks, event callbacks and outside callers use it from
        /// different threads.
        /// </summary>
        internal readonly ConcurrentDictionary<int, IAlertHandler> QueuedAlerts;

        protected readonly IIMQueue Queue;
        private readonly AlertManagerLogger _alertLogger;
        /// <summary>
        /// Keeps the missing-SMTP message to one log line per stretch without a helper; reset as
        /// soon as the helper is present again.
        /// </summary>
        private bool _naggedOnceAboutSmtp;

        public abstract bool CheckHealth();

        protected abstract IAlertHandler CreateAlertHandler(AlertIMAndTiming im);

        protected int QueueId { get; }

        /// <summary>
        /// False once Stop clears the flag or if the processing thread has ended, so it reflects
        /// the loop actually running, not only that Start was called.
        /// </summary>
        public bool Running => _running && ProcessingThread.IsAlive;

        protected abstract Task<Dictionary<SipUri, PresenceAvailability>> GetPresences(IReadOnlyCollection<SipUri> sipUris);

        public IEnumerable<int> DeliveryIdFor(int alertId, string recipient)
        {
            // The stored URI is lower-cased but recipient is compared as passed, so a match needs
            // the caller to supply a lower-case URI. The query is lazy and reads the live
            // dictionary when enumerated.
            var alerts =
                QueuedAlerts.Where(a => a.Value.AlertWrapper.Alert.Recipient.Uri.ToLowerInvariant().Equals(recipient) &&
                                        a.Value.AlertWrapper.Alert.AlertId == alertId);
            return alerts.Select(a => a.Value.AlertWrapper.Alert.DeliveryId);
        }

        public bool RemoveQueuedAlert(int deliveryId)
        {
            IAlertHandler alert;
            // Returns false when the delivery id is not registered, for example after a successful
            // send already removed it.
            return QueuedAlerts.TryRemove(deliveryId, out alert);
        }

        private int MaxTasks()
        {
            // A value below one falls back to the core count. Example: a setting of 0 on an 8-core
            // machine gives 8 * 50 = 400 concurrent jobs; a setting of 2 gives 100.
            var cores = ChimeSettings.Engine.AlertParallelism;
            if (cores < 1)
            {
                cores = Environment.ProcessorCount;
            }

            return cores * AlertsPerAlertParallelism;
        }

        private Thread ProcessingThread { get; }

        protected AlertManagerBase(IIMQueue queue)
        {
            QueueId = queue.ID;
            Queue = queue;
            QueuedAlerts = new ConcurrentDictionary<int, IAlertHandler>();
            // The thread is created once here, so Start can succeed only once per instance, since
            // a .NET Thread cannot be started a second time.
            ProcessingThread = new Thread(Run) { Name = "AlertManager - " + Queue.QueueName };
            _alertLogger = new AlertManagerLogger(queue, this);
        }

        public virtual Task Start()
        {
            Log.Debug($"Starting alert thread for queue {QueueId}");
            _running = true;
            ProcessingThread.Start();
            // First fires five minutes after Start, then every five minutes, on a thread-pool
            // thread independent of the processing loop.
            _expiredAlertTimer = new Timer(SendExpiredAlerts, null, TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(5));
            return Task.FromResult(0);
        }

        public virtual void Stop()
        {
            if (!_running)
            {
                Log.Debug("Alert processing is already stopped");
                return;
            }

            Log.Debug($"Stopping alert thread for queue {QueueId}");
            _running = false;
            try
            {
                // Waits for Run to see the cleared flag, which can take up to the five-second idle
                // sleep or the rest of a pass in progress, including its dispatch phase.
                ProcessingThread.Join();
            }
            catch (ThreadStateException e)
            {
                Log.Error($"Exception in {e.TargetSite.Name}", e);
            }
            catch (ThreadInterruptedException e)
            {
                Log.Error($"Exception in {e.TargetSite.Name}", e);
            }

            // Drops every handler reference; later AlertSent events for them log the not-found
            // error instead of updating the summary cache.
            QueuedAlerts.Clear();

            _alertLogger.LogAndClearQueuedAlertTimings();
            if (_expiredAlertTimer != null)
            {
                // Disarms the timer before disposing it so no further callback is scheduled.
                _expiredAlertTimer.Change(Timeout.Infinite, Timeout.Infinite);
                _expiredAlertTimer.Dispose();
            }
        }

        private void AlertSent(object sender, AlertSentArgs e)
        {
            // Raised by each handler when its send finishes, possibly on another thread. The
            // summary cache is updated only while the handler is still registered, but the
            // database mark runs either way.
            Log.Debug($"AlertSent: success {e.Success}, id={e.AlertId} deliveryId={e.DeliveryId} to {e.Recipient.Uri}");

            IAlertHandler alert;
            if (QueuedAlerts.TryGetValue(e.DeliveryId, out alert))
            {
                _alertLogger.UpdateAlertSummaryCache(alert.AlertWrapper, e.Success);
            }
            else
            {
                Log.Error($"Unable to find delivery ID {e.DeliveryId} in queued alerts");
            }

            try
            {
                if (e.Success)
                {
                    // This IM path passes false, while the email path in SendExpiredAlerts passes
                    // true. Only successful deliveries leave QueuedAlerts here; a failed one stays
                    // registered.
                    AlertData.Instance.MarkSent(e.AlertId, e.DeliveryId, false);
                    RemoveQueuedAlert(e.DeliveryId);
                }
                else
                {
                    AlertData.Instance.MarkFailed(e.AlertId, e.DeliveryId);
                }
            }
            catch (Exception ex)
            {
                Log.Error($"Exception marking alert sent or failed: " +
                         $"at {ex.TargetSite}: {ex}");
            }
        }

        /// <summary>
        /// Each iteration is one pass: fetch, query presence, split recipients, lock, postpone,
        /// queue and send. Any exception aborts the pass, is logged, and the loop retries after one
        /// second, so errors do not end the thread.
        /// </summary>
        private void Run()
        {
            Stopwatch stopWatch = new Stopwatch();
            while (_running)
            {
                try
                {
                    var alerts = GetPendingAlerts();

                    // Idle back-off when nothing is pending; the running flag is checked again
                    // only after the five-second sleep.
                    if (!alerts.Any())
                    {
                        Thread.Sleep(5000);
                        continue;
                    }

                    _alertLogger.DoSummaryLogging(alerts);

                    var recipients = alerts.Keys.ToList();
                    var alertCount = alerts.Values.Sum(v => v.Count);
                    stopWatch.Restart();
                    // Blocks this thread on the subclass's async presence query; the stopwatch
                    // times only this call for the presence logs.
                    Dictionary<SipUri, PresenceAvailability> presences = GetPresences(recipients).Result;
                    var timeToGetPresence = stopWatch.Elapsed;
                    _alertLogger.LogTimeToGetPresence(presences, alerts, timeToGetPresence);
                    LogPresenceQuery(presences, timeToGetPresence);

                    // Recipients come from the alert keys, so every signed-in recipient has an
                    // entry in alerts, which QueueAlertsForSending relies on when indexing.
                    var signedInRecipients = GetSignedInRecipients(recipients, presences);
                    RecordPresenceForAlertRecipients(alerts, presences);
                    stopWatch.Restart();
                    // Both steps use the same split, so each delivery id is either locked or
                    // postponed, and both happen before any send job starts.
                    LockAlertsToSend(alerts, signedInRecipients);
                    PostponeAlertsForOfflineRecipients(alerts, signedInRecipients);
                    var alertsToSend = QueueAlertsForSending(signedInRecipients, presences, alerts);
                    // Returns once every job has been dequeued, not when the last send task
                    // completes, so the result timing covers dispatch plus whatever sends already
                    // finished.
                    SendQueuedAlerts(alertsToSend);
                    stopWatch.Stop();
                    _alertLogger.DoResultLogging(stopWatch.Elapsed, timeToGetPresence, recipients.Count, signedInRecipients.Count, alertCount);
                    _alertLogger.LogCachedUnactiveAlerts();
                }
                catch (Exception e)
                {
                    Log.Error($"Exception in {e.TargetSite.Name}", e);
                    Thread.Sleep(1000);
                }
            }
        }

        private Dictionary<SipUri, List<AlertIMAndTiming>> GetPendingAlerts()
        {
            var pendingAlerts = AlertData.Instance.GetPendingAlertsByRecipient(QueueId);
            // Raw keys are cast to SipUri. Grouping keeps only the first list per key, so
            // ToDictionary cannot throw if two raw keys map to equal SipUri values; any extra list
            // for that key is left out of this pass.
            return pendingAlerts.Select(kvp => new KeyValuePair<SipUri, List<AlertIMAndTiming>>((SipUri)kvp.Key, kvp.Value.Select(ai => new AlertIMAndTiming(ai)).ToList()))
                                .GroupBy(x => x.Key, (x, ys) => ys.First())
                                .ToDictionary(x => x.Key, x => x.Value);
        }

        private void PostponeAlertsForOfflineRecipients(Dictionary<SipUri, List<AlertIMAndTiming>> alerts, List<SipUri> signedInRecipients)
        {
            // Offline here also covers recipients with no presence entry at all, not only the
            // Offline and None states.
            var alertsForOfflineRecipients = (from kv in alerts
                                              where !signedInRecipients.Contains(kv.Key)
                                              from a in kv.Value
                                              select a.Alert.DeliveryId).ToList();

            AlertData.Instance.PostponeAlertsForOfflineRecipients(QueueId, alertsForOfflineRecipients);
        }

        private static void LockAlertsToSend(Dictionary<SipUri, List<AlertIMAndTiming>> alerts, List<SipUri> signedInRecipients)
        {
            var lockableAlerts = (from kv in alerts
                                  where signedInRecipients.Contains(kv.Key)
                                  from a in kv.Value
                                  select a.Alert.DeliveryId).ToList();

            AlertData.Instance.LockAlerts(lockableAlerts);
        }

        private void SendQueuedAlerts(ConcurrentQueue<AlertsForRecipient> alertsToSend)
        {
            // runningTasks only counts in-flight jobs against MaxTasks; each continuation removes
            // its own job, freeing a slot. Keys compare by job Guid, so two jobs never collide.
            var runningTasks = new ConcurrentDictionary<AlertsForRecipient, Task>();
            while (alertsToSend.Any())
            {
                try
                {
                    // At the cap the loop polls every 100 ms until a continuation frees a slot.
                    // Example: with a cap of 400 and 401 recipients, the last job starts only
                    // after one of the first 400 finishes.
                    if (runningTasks.Count < MaxTasks())
                    {
                        AlertsForRecipient job;
                        if (alertsToSend.TryDequeue(out job))
                        {
                            runningTasks.TryAdd(job, SendAlertsForRecipient(job).ContinueWith<bool>(task =>
                            {
                                Task t;
                                return runningTasks.TryRemove(job, out t);
                            }));

                        }
                        else
                        {
                            Thread.Sleep(100);
                        }
                    }
                    else
                    {
                        Thread.Sleep(100);
                    }
                }
                catch (Exception e)
                {
                    Log.Error($"Exception in {e.TargetSite.Name}", e);
                }
            }
        }

        /// <summary>
        /// Builds one job per signed-in recipient, carrying that recipient's presence and full
        /// alert list, in signedInRecipients order.
        /// </summary>
        private static ConcurrentQueue<AlertsForRecipient> QueueAlertsForSending(List<SipUri> signedInRecipients, Dictionary<SipUri, PresenceAvailability> presences, Dictionary<SipUri, List<AlertIMAndTiming>> alerts)
        {
            var alertsToSend = new ConcurrentQueue<AlertsForRecipient>();

            foreach (var imUser in signedInRecipients)
            {
                PresenceAvailability presence;
                if (!presences.TryGetValue(imUser, out presence))
                {
                    presence = PresenceAvailability.Offline;
                }

                var job = new AlertsForRecipient(imUser, presence, alerts[imUser]);
                alertsToSend.Enqueue(job);
            }

            return alertsToSend;
        }

        private static List<SipUri> GetSignedInRecipients(List<SipUri> imUsers, Dictionary<SipUri, PresenceAvailability> presences)
        {
            // A recipient counts as signed in only with a presence entry that is neither Offline
            // nor None; Busy and any other state pass here and are filtered per alert later.
            return (from u in imUsers
                    where presences.ContainsKey(u) && presences[u] != PresenceAvailability.Offline && presences[u] != PresenceAvailability.None
                    select u).ToList();
        }

        private static void RecordPresenceForAlertRecipients(Dictionary<SipUri, List<AlertIMAndTiming>> alerts, Dictionary<SipUri, PresenceAvailability> presences)
        {
            foreach (var alert in alerts)
            {
                PresenceAvailability presence;
                if (!presences.TryGetValue(alert.Key, out presence))
                {
                    // Recipients missing from the presence result are recorded as Unknown, unlike
                    // the Offline default used when queueing.
                    presence = PresenceAvailability.Unknown;
                }

                foreach (var deliveryId in alert.Value.Select(a => a.Alert.DeliveryId))
                {
                    // One data call per delivery id, covering offline recipients too, before the
                    // lock and postpone steps.
                    AlertData.Instance.LogRecipientPresence(deliveryId, (int)presence);
                }
            }
        }

        private static void LogPresenceQuery(Dictionary<SipUri, PresenceAvailability> presences, TimeSpan timeToGetPresence)
        {
            var sb = new StringBuilder("Querying presence:\n");
            // Sorted by presence value so recipients in the same state sit together in the debug
            // output.
            foreach (var presence in presences.OrderBy(p => p.Value))
            {
                sb.AppendLine($"\t{presence.Key} is {presence.Value}");
            }

            sb.AppendLine($"\tTime elapsed: {timeToGetPresence}");
            Log.Debug(sb.ToString());
        }

        /// <summary>
        /// Sends one recipient's alerts in list order. It collects a trace in sb that is logged
        /// once at the end, at Debug level, or at Error level if any handler failed to start.
        /// </summary>
        private async Task SendAlertsForRecipient(AlertsForRecipient job)
        {
            var sb = new StringBuilder();
            LogLevel logLevel = LogLevel.Debug;
            var alertsForUser = job.Alerts;

            if (!alertsForUser.Any())
            {
                return;
            }

            var stopwatch = Stopwatch.StartNew();
            var alertCount = alertsForUser.Count;

            sb.Append($"Recipient: {job.Recipient} Alert count: {alertCount}");

            var sendHandle = new AutoResetEvent(false);

            foreach (var im in alertsForUser)
            {
                // Normal-priority alerts need the recipient to be exactly Online, so Busy or any
                // other state fails them here. A non-normal alert falls through to CantSendAlert,
                // which fails it only for Offline, Busy or None.
                if (im.Alert.NormalPriority && job.NotOnline())
                {
                    sb.Append($"{LineBreakAndTime}Recipient {job.Recipient} is not online for alert id={im.Alert.AlertId}");
                    try
                    {
                        AlertData.Instance.MarkFailed(im.Alert.AlertId, im.Alert.DeliveryId);
                        continue;
                    }
                    catch (Exception ex)
                    {
                        Log.Error($"Exception at {ex.TargetSite}: {ex}");
                        continue;
                    }
                }

                if (job.CantSendAlert()) 
                {
                    sb.Append($"{LineBreakAndTime}Recipient {job.Recipient} is not online for alert id={im.Alert.AlertId}");
                    try
                    {
                        AlertData.Instance.MarkFailed(im.Alert.AlertId, im.Alert.DeliveryId);
                        continue;
                    }
                    catch (Exception ex)
                    {
                        Log.Error($"Exception at {ex.TargetSite}: {ex}");
                        continue;
                    }
                }

                sb.Append($"{LineBreakAndTime}Recipient {job.Recipient} is online for alert id={im.Alert.AlertId}");

                try
                {
                    var handler = CreateAlertHandler(im);
                    handler.AlertSent += AlertSent;

                    // With several alerts, this second subscriber signals sendHandle when a send
                    // finishes, and WaitForSending below blocks up to 60 seconds per alert, so the
                    // recipient gets one conversation at a time. A single alert is not waited on
                    // beyond Start.
                    if (alertCount > 1)
                    {
                        handler.AlertSent += (sender, args) =>
                        {
                            sb.Append($"{LineBreakAndTime}Releasing sending handle for alert id={args.AlertId} deliveryId={args.DeliveryId} to {job.Recipient}");
                            sb.Append($"{LineBreakAndTime}Time to get presence and send alert id={args.AlertId} deliveryId={args.DeliveryId} elapsed time={im.Elapsed}");
                            sendHandle.Set();
                        };
                    }

                    // Registered before Start so AlertSent can find the handler even if the event
                    // fires during Start; AddOrUpdate replaces any older handler for the same
                    // delivery id.
                    QueuedAlerts.AddOrUpdate(im.Alert.DeliveryId, handler, (key, oldVal) => handler);
                    await handler.Start();
                    sb.Append($"{LineBreakAndTime}Conversation created for alert id={im.Alert.AlertId} deliveryId={im.Alert.DeliveryId} " +
                              $"to {job.Recipient}. Total elapsed time: {im.Elapsed}");
                }
                catch (ArgumentNullException e)
                {
                    sb.Append($"{LineBreakAndTime}Exception in {e.TargetSite.Name}: {e}");
                    logLevel = LogLevel.Error;
                    // Start failures of these two types are marked failed and unregistered here;
                    // other exception types fault the task, and its continuation still frees the
                    // slot.
                    AlertData.Instance.MarkFailed(im.Alert.AlertId, im.Alert.DeliveryId);
                    RemoveQueuedAlert(im.Alert.DeliveryId);
                }
                catch (InvalidOperationException e)
                {
                    sb.Append($"{LineBreakAndTime}Exception in {e.TargetSite.Name}: {e}");
                    logLevel = LogLevel.Error;
                    AlertData.Instance.MarkFailed(im.Alert.AlertId, im.Alert.DeliveryId);
                    RemoveQueuedAlert(im.Alert.DeliveryId);
                }

                // This also runs after a caught failure; if no AlertSent fired, the wait ends at
                // its 60-second limit.
                if (alertCount > 1)
                {
                    WaitForSending(job.Recipient, sendHandle, sb);
                }
            }

            stopwatch.Stop();
            sb.Append($"\nFinished processing alerts for {job.Recipient}. Elapsed time: {stopwatch.Elapsed}");
            LogSummary(logLevel, sb);
        }

        /// <summary>
        /// Prefix for each trace entry: a new line, a tab and the local time.
        /// </summary>
        private static string LineBreakAndTime => $"{Environment.NewLine}\t({DateTime.Now}) ";

        private static void WaitForSending(SipUri recipient, AutoResetEvent sendHandle, StringBuilder sb)
        {
            // WaitOne returns false on timeout. The result only changes the trace text, and
            // sending continues either way; the AutoResetEvent resets on release, so each wait
            // needs a fresh Set.
            var normalRelease = sendHandle.WaitOne(TimeSpan.FromSeconds(60));
            sb.Append($"{LineBreakAndTime}" +
                  $"Sending handle for {recipient} " +
                  $"{(normalRelease ? "released normally" : "not released after 60 seconds")}");
        }

        private static void LogSummary(LogLevel logLevel, StringBuilder sb)
        {
            // Only Debug and Error are handled; any other level would log nothing.
            switch (logLevel)
            {
                case LogLevel.Debug:
                    Log.Debug(sb);
                    break;
                case LogLevel.Error:
                    Log.Error(sb);
                    break;
            }
        }

        /// <summary>
        /// Timer callback that emails alerts the data layer reports as expired for this queue.
        /// Without an SMTP helper it returns before querying anything.
        /// </summary>
        private void SendExpiredAlerts(object state)
        {
            try
            {
                ISmtpHelper smtpHelper;
                if (Queue.SmtpHelper != null)
                {
                    smtpHelper = Queue.SmtpHelper;
                    _naggedOnceAboutSmtp = false;
                }
                else
                {
                    if (!_naggedOnceAboutSmtp)  // we don't want to fill up the log, only annoy once
                    {
                        Log.Debug("SMTP is not configured, cannot send expired alerts via email");
                        _naggedOnceAboutSmtp = true;
                    }
                    return;
                }

                var expiredAlerts = AlertData.Instance.GetExpiredAlerts(QueueId);

                if (expiredAlerts.Count > 0)
                {
                    // Logged grouped by alert id, so one alert sent to many recipients is reported
                    // once.
                    _alertLogger.LogExpiredSmtpAlerts(expiredAlerts.GroupBy(ai => ai.AlertId).ToList());
                }

                var adService = ADHelper.Get();

                foreach (var ai in expiredAlerts)
                {
                    try
                    {
                        var email = adService.GetUserProperty(ai.Recipient.Uri, NameProperty.SipUri, NameProperty.Mail);
                        // Recipients without a valid directory email are skipped without marking
                        // the alert, unlike send failures, which are marked failed.
                        if (email == null || !SmtpHelper.IsValidEmail(email))
                        {
                            Log.Warn($"Unable to send alert [{ai.AlertId}] as email to recipient [{ai.Recipient.Uri}]:" +
                                     $" invalid email address for recipient = [{email}]");
                            continue;
                        }

                        MailMessage alert = ExpiredAlertEmailGenerator.GenerateAlertEmail(ai, email);

                        // The boolean result is used directly: true marks the alert sent with the
                        // email flag, false marks it failed.
                        if (smtpHelper.SendEmailAsync(alert))
                        {
                            AlertData.Instance.MarkSent(ai.AlertId, ai.DeliveryId, true);
                        }
                        else
                        {
                            AlertData.Instance.MarkFailed(ai.AlertId, ai.DeliveryId);
                        }
                    }
                    catch (Exception e)
                    {
                        // A failure for one recipient marks that delivery failed and the loop
                        // moves on; the outer catch covers the setup steps before the loop.
                        Log.Error($"Exception in {e.TargetSite.Name}", e);
                        AlertData.Instance.MarkFailed(ai.AlertId, ai.DeliveryId);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error($"Exception in {e.TargetSite.Name}", e);
            }
        }

        /// <summary>
        /// One recipient's batch for a pass. Equality and hashing use a fresh Guid rather than the
        /// recipient, so each job is its own key in runningTasks.
        /// </summary>
        private class AlertsForRecipient : IEquatable<AlertsForRecipient>
        {
            public SipUri Recipient { get; }
            public PresenceAvailability Presence { get; }
            public List<AlertIMAndTiming> Alerts { get; }
            public Guid ID { get; }

            public AlertsForRecipient(SipUri recipient, PresenceAvailability presence, List<AlertIMAndTiming> alerts)
            {
                Recipient = recipient;
                Presence = presence;
                Alerts = alerts;
                ID = Guid.NewGuid();
            }

            public bool Equals(AlertsForRecipient other)
            {
                if (ReferenceEquals(other, null))
                {
                    return false;
                }

                if (ReferenceEquals(this, other))
                {
                    return true;
                }

                return ID.Equals(other.ID);
            }

            public override bool Equals(object obj)
            {
                if (ReferenceEquals(obj, null))
                {
                    return false;
                }

                if (ReferenceEquals(this, obj))
                {
                    return true;
                }

                // The exact type check keeps equality symmetric if a subclass instance is
                // compared.
                if (obj.GetType() != this.GetType())
                {
                    return false;
                }

                return Equals((AlertsForRecipient)obj);
            }

            public override int GetHashCode()
            {
                return ID.GetHashCode();
            }

            public static bool operator ==(AlertsForRecipient left, AlertsForRecipient right)
            {
                return object.Equals(left, right);
            }

            public static bool operator !=(AlertsForRecipient left, AlertsForRecipient right)
            {
                return !object.Equals(left, right);
            }

            public bool CantSendAlert()
            {
                // Stricter gate for every priority: Offline, Busy and None block sending.
                return Presence == PresenceAvailability.Offline || Presence == PresenceAvailability.Busy || Presence == PresenceAvailability.None;
            }

            public bool NotOnline()
            {
                // True for anything other than Online, including Busy and Unknown.
                return Presence != PresenceAvailability.Online;
            }
        }
    }
}
