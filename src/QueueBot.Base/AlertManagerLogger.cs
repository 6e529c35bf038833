/*
 * Keeps a running timing and delivery summary for each alert handled by one queue, and writes it
 * to two log4net loggers: a general log and a summary log. The summaries live in a concurrent
 * dictionary keyed by alert ID. DoSummaryLogging adds each alert the first time it is seen,
 * LogTimeToGetPresence adds presence-lookup time and last presences, and UpdateAlertSummaryCache
 * records each success or failure per recipient. Once a summary reports Done,
 * UpdateAlertSummaryCache removes it and writes its full story. Alerts that expire with SMTP, drop
 * out of the active set, or remain when alerting stops go through RemoveAndLogUnactiveAlert, which
 * also removes their queued deliveries from the alert manager.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using Chime.Enums;
using DataLayer;
using DataLayer.DTOs.Alert;
using log4net;
using QueueBot.Interfaces;

namespace QueueBot.Base
{
    public class AlertManagerLogger
    {
        /// <summary>
        /// The two prefixes give the general and summary loggers distinct names under the same
        /// declaring type, so each can be configured on its own.
        /// </summary>
        private static readonly ILog Log = LogManager.GetLogger($"AlertLogger.{MethodInfo.GetCurrentMethod().DeclaringType?.ToString()}");
        private static readonly ILog AlertSummaryLog = LogManager.GetLogger($"AlertSummaryLogger.{MethodInfo.GetCurrentMethod().DeclaringType?.ToString()}");
        /// <summary>
        /// Both locks are static, so they are shared by every instance of this class and not only
        /// by one queue.
        /// </summary>
        private static readonly object UpdateAlertSummaryStringBuilderLock = new object();
        private static readonly object RemoveAndLogUnactiveAlertsStringBuilderLock = new object();
        /// <summary>
        /// Holds one summary per alert ID. An entry is added on first sighting and removed when the
        /// alert finishes, expires, becomes inactive or alerting stops.
        /// </summary>
        private readonly ConcurrentDictionary<int, AlertLoggingSummary> _queuedAlertTimings;
        private readonly IIMQueue _queue;
        private readonly AlertManagerBase _alertManager;

        public AlertManagerLogger(IIMQueue queue, AlertManagerBase alertManager)
        {
            _queue = queue;
            _queuedAlertTimings = new ConcurrentDictionary<int, AlertLoggingSummary>();
            _alertManager = alertManager;
        }

        /// <summary>
        /// The alerts map goes from a recipient to that recipient's pending alerts. For example,
        /// two recipients holding 3 and 1 alerts log "2 recipients have 4 pending alerts".
        /// </summary>
        internal void DoSummaryLogging(Dictionary<SipUri, List<AlertIMAndTiming>> alerts)
        {
            try
            {
                var resultInfo = new StringBuilder($"Processing alerts for queue {_queue.ID} {_queue.QueueName}\n");
                resultInfo.AppendFormat("{0} recipients have {1} pending alerts", alerts.Count, alerts.Values.Sum(v => v.Count));
                var flattenListOfAlerts = alerts.Values.SelectMany(list => list).ToList();
                // Grouping by alert ID makes each alert appear once in the summary, however many
                // recipients it has.
                var alertGroups = flattenListOfAlerts.GroupBy(ait => ait.Alert.AlertId).ToList();

                resultInfo.Append(AddNewAlertsToSummaryCache(flattenListOfAlerts, alertGroups));
                Log.Info(resultInfo);
            }
            catch (Exception e)
            {
                Log.ErrorFormat("Exception at {0}: {1}", e.TargetSite, e);
            }
        }

        /// <summary>
        /// Returns text for the caller to append to its message. On an exception it logs the error
        /// and returns an empty string, so the caller still logs its header.
        /// </summary>
        internal string AddNewAlertsToSummaryCache(List<AlertIMAndTiming> flattenListOfAlerts, List<IGrouping<int, AlertIMAndTiming>> alertGroups)
        {
            try
            {
                var resultInfo = new StringBuilder();
                // Every alert added in this call gets the same Begin value, and that value is a
                // time of day rather than a full date and time.
                var started = DateTime.Now.TimeOfDay;
                foreach (var g in alertGroups)
                {
                    var alertId = g.Key;
                    var recipients = g.Count();
                    // Builds a map from each lowercased recipient URI to Unknown presence.
                    // Distinct removes repeated pairs, so ToDictionary does not throw when the
                    // same recipient appears twice in one group.
                    var last = g.Select(
                            alert => new KeyValuePair<string, PresenceAvailability>(alert.Alert.Recipient.Uri.ToLowerInvariant(),
                                PresenceAvailability.Unknown))
                        .Distinct()
                        .ToDictionary(kvp => kvp.Key, kvp => kvp.Value);

                    // Only the first sighting of an alert creates its summary. Later calls just
                    // report how many recipients are still pending.
                    if (!_queuedAlertTimings.ContainsKey(alertId))
                    {
                        // The title comes from the first content of the first matching alert. An
                        // alert with no contents throws here, and the catch then returns an empty
                        // string.
                        var title = flattenListOfAlerts.First(ai => ai.Alert.AlertId == alertId).Alert.Contents.First().Title;
                        // TryAdd leaves an existing entry in place if the same ID was added
                        // between the check above and this call.
                        _queuedAlertTimings.TryAdd(alertId, new AlertLoggingSummary(last, started, $"Alert ID = {alertId}, '{title}' started at {started.ToString()}\n"));
                        resultInfo.AppendFormat("\n\t NEW alert ID = {0}, {1}, has {2} recipients", g.Key, title, recipients);
                        AlertSummaryLog.InfoFormat("Starting alert, ID = {0}, '{1}', for {2} recipients", alertId, title, recipients);
                    }
                    else
                    {
                        resultInfo.AppendFormat("\n\t alert ID = {0} has {1} pending recipients", g.Key, recipients);
                    }
                }
                return resultInfo.ToString();
            }
            catch (Exception e)
            {
                Log.ErrorFormat("Exception at {0}: {1}", e.TargetSite, e);
            }
            return string.Empty;
        }


        internal void LogTimeToGetPresence(Dictionary<SipUri, PresenceAvailability> presences, Dictionary<SipUri, List<AlertIMAndTiming>> alerts, TimeSpan timeToGetPresence)
        {
            try
            {
                foreach (var tmpPending in alerts.Values.SelectMany(list => list))
                {
                    // Storing the lookup time on each wrapper lets UpdateAlertSummaryCache report
                    // it for that recipient's attempt.
                    tmpPending.TimeToGetPresence = timeToGetPresence;
                }

                /*work done to retrieve presence is the same for all alert recipients */
                var groupedByAlertIdTmpPendingAlerts = alerts.Values.SelectMany(list => list).ToList()
                    .GroupBy(ait => ait.Alert.AlertId)
                    .ToList();

                foreach (var g in groupedByAlertIdTmpPendingAlerts)
                {
                    var id = g.Key;
                    // Alerts without a cached summary are skipped here.
                    if (_queuedAlertTimings.TryGetValue(id, out var alertWaitingTimes))
                    {
                        // Each cached alert in the batch gets the whole lookup time added. For
                        // example, two alerts and a 3-second lookup add 3 seconds to each alert's
                        // total.
                        alertWaitingTimes.TotalTimeGettingPresence += timeToGetPresence;

                        // Every presence fetched in this batch is offered to each alert's summary,
                        // not only the presences of that alert's own recipients.
                        foreach (var p in presences)
                        {
                            var lastRecipient = p.Key.ToString();
                            alertWaitingTimes.SetLastPresenceFor(lastRecipient, p.Value);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.ErrorFormat("Exception at {0}: {1}", e.TargetSite, e);
            }
        }

        /// <summary>
        /// Called for each delivery attempt. When sent is true it records a success; otherwise it
        /// records a failure, but only if the wrapper carries Failure details.
        /// </summary>
        internal void UpdateAlertSummaryCache(AlertIMAndTiming alertWrapper, bool sent)
        {
            try
            {
                var alertId = alertWrapper.Alert.AlertId;
                // Finished is stamped before the cache lookup, so it is set even when the alert
                // has no summary.
                alertWrapper.Finished = DateTime.Now.TimeOfDay;
                var recipient = alertWrapper.Alert.Recipient.Uri.ToLowerInvariant();
                var deliveryId = alertWrapper.Alert.DeliveryId;
                if (!_queuedAlertTimings.TryGetValue(alertId, out var alertWaitingTimes))
                {
                    Log.WarnFormat("Unable to retrieve alert logging summary for alert {0}", alertId);
                    return;
                }
                // Elapsed time is measured from the alert's Begin in the cache, not from the start
                // of this attempt.
                var timeElapsed = alertWrapper.Finished - alertWaitingTimes.Begin;

                if (sent)
                {
                    lock (UpdateAlertSummaryStringBuilderLock)
                    {
                        alertWaitingTimes.ProcessRecipient(recipient);
                        var alertInfo = $"delivery ID = {deliveryId}, recipient: {recipient} \n";
                        var storyToAppend = new StringBuilder("\tSuccessfully sent " + alertInfo);
                        var failures = alertWaitingTimes.GetFailuresFor(recipient);
                        var failuresCount = failures.Count;
                        // The attempt count is the recorded failures plus this one success. For
                        // example, two failures log 3 attempts.
                        storyToAppend.AppendFormat("\t\tTotal attempts to send alert: {0} \n", failuresCount + 1);
                        if (failuresCount > 0)
                        {
                            storyToAppend.AppendFormat("\t\tFailed attempts to send alert: {0} \n", failuresCount);
                            var count = 1;
                            foreach (var f in failures)
                            {
                                storyToAppend.AppendFormat("\t\t\t{0}) {1}\n", count++, f);
                            }
                        }
                        storyToAppend.AppendFormat("\t\tSuccessfully delivered at {0}\n", alertWrapper.Finished);
                        var timeToGetPresenceInfo = $"Time to get presence for successful delivery: {alertWrapper.TimeToGetPresence}";
                        var timeElapsedInfo = $"Total time elapsed to send to recipient: {timeElapsed}";
                        storyToAppend.AppendFormat("\t\t\t{0}\n", timeToGetPresenceInfo);
                        storyToAppend.AppendFormat("\t\t{0}\n", timeElapsedInfo);
                        // Placeholder {2} is the newline, which is why it appears between the
                        // other arguments.
                        Log.DebugFormat("Successfully sent alert ID = {0}, {1} {3}{2} {4}{2} {5}/{6} recipients processed",
                            alertId, alertInfo, Environment.NewLine, timeToGetPresenceInfo, timeElapsedInfo, alertWaitingTimes.ProcessedRecipients, alertWaitingTimes.TotalRecipients);
                        alertWaitingTimes.AppendToLoggingStory(storyToAppend.ToString());
                    }
                } else if (alertWrapper.Failure != null)
                {

                    var failureMessage =
                        $"{alertWrapper.Failure.Time}- {alertWrapper.Failure.Reason}:\n" +
                        $"\t\t\t{alertWrapper.Failure.Message}\n" +
                        $"\t\t\tTime to get presence for failed attempt = {alertWrapper.TimeToGetPresence}";
                    // The failure is appended outside the lock, unlike the success story above.
                    alertWaitingTimes.AddFailure(recipient, failureMessage);
                    Log.DebugFormat("Failed delivery ID = {0}, recipient: {1}, time to get presence: {2}, time elapsed to send alert to recipient: {3}\nReason: {4}",
                        deliveryId, recipient, alertWrapper.TimeToGetPresence, timeElapsed, failureMessage);
                }
                // Done is checked after either branch, so an alert can finish on a failed attempt
                // as well as a successful one.
                if (alertWaitingTimes.Done)
                {
                    Log.DebugFormat("FINISHED Alert ID = {0}", alertId);
                    alertWaitingTimes.End = DateTime.Now.TimeOfDay;
                    // Only the caller whose TryRemove succeeds writes the final story, so it is
                    // logged once.
                    if(_queuedAlertTimings.TryRemove(alertId, out _))
                    {
                        alertWaitingTimes.AppendToLoggingStory($"Total time to get presence = {alertWaitingTimes.TotalTimeGettingPresence}\n");
                        alertWaitingTimes.AppendToLoggingStory($"Total elapsed time = {alertWaitingTimes.End - alertWaitingTimes.Begin}\n");
                        AlertSummaryLog.InfoFormat("Alert has successfully completed:\n{0}", alertWaitingTimes.GetLoggingStory());
                    }
                }
            }
            catch (Exception e)
            {
                Log.ErrorFormat("Exception at {0}: {1}", e.TargetSite, e);
            }
        }

        /// <summary>
        /// Summarises one processing loop. Nothing is logged when recipients is zero or negative.
        /// </summary>
        internal void DoResultLogging(TimeSpan elapsedTime, TimeSpan timeToGetPresence, int recipients, int signedInRecipients, int pendingAlerts)
        {
            try
            {
                var resultInfo = new StringBuilder($"Results of AlertManager processing loop for Queue {_queue.ID} {_queue.QueueName}");
                resultInfo.AppendFormat("{0}\tTime elapsed: {1}", Environment.NewLine, elapsedTime);

                if (recipients > 0)
                {
                    resultInfo.AppendFormat("{0}\t{1} recipients had {2} pending alerts", Environment.NewLine, recipients, pendingAlerts);
                    if (0 < recipients)
                    {
                        resultInfo.AppendFormat("{0}\tTime to get presence: {1}", Environment.NewLine, timeToGetPresence);
                        resultInfo.AppendFormat("{0}\t{1} recipients were signed in", Environment.NewLine, signedInRecipients);
                        if (0 < signedInRecipients)
                        {
                            // The queued count is read from the alert manager when this line runs,
                            // not from the loop's own figures.
                            resultInfo.AppendFormat("{0}\t{1}/{2} pending alerts for online recipients are queued to be sent", Environment.NewLine, _alertManager.QueuedAlerts.Count, pendingAlerts);
                        }
                    }

                } else
                {
                    return;
                }
                Log.Info(resultInfo);
            }
            catch (Exception e)
            {
                Log.ErrorFormat("Exception at {0}: {1}", e.TargetSite, e);
            }
        }

        /// <summary>
        /// Each group holds the expired instances of one alert. The header count is therefore the
        /// number of alerts, not the number of deliveries.
        /// </summary>
        internal void LogExpiredSmtpAlerts(List<IGrouping<int, AlertInstance>> expiredAlertGroups)
        {
            try
            {
                var resultInfo = new StringBuilder("Sending " + expiredAlertGroups.Count.ToString() + " expired alerts via email");
                var now = DateTime.Now;
                foreach (var g in expiredAlertGroups)
                {
                    var alertId = g.Key;
                    var recipients = g.Count();

                    if (_queuedAlertTimings.ContainsKey(alertId))
                    {
                        // End is set before removal so the logged header shows when the alert
                        // expired.
                        _queuedAlertTimings[alertId].End = now.TimeOfDay;
                        RemoveAndLogUnactiveAlert(alertId, "Alert with SMTP notification expired");
                    }

                    // This line is logged for every expired group, even one that has no cached
                    // summary.
                    resultInfo.AppendFormat("{0}\t alert ID = {1} expired for {2} pending recipients", Environment.NewLine, g.Key, recipients);
                }
                Log.Info(resultInfo.ToString());
            }
            catch (Exception e)
            {
                Log.ErrorFormat("Exception at {0}: {1}", e.TargetSite, e);
            }
        }

        /// <summary>
        /// Compares the cached alert IDs with the queue's active alert IDs from the data layer. The
        /// Any check skips that query when the cache is empty.
        /// </summary>
        internal void LogCachedUnactiveAlerts()
        {
            try
            {
                if (_queuedAlertTimings.Any())
                {
                    var now = DateTime.Now;
                    var activeAlerts = AlertData.Instance.GetActiveAlertIds(_queue.ID);
                    // ToList takes a snapshot first, because the loop below removes entries from
                    // the dictionary.
                    var expiredAlerts = _queuedAlertTimings.Where(x => !activeAlerts.Contains(x.Key)).ToList();
                    if (expiredAlerts.Any())
                    {
                        var msg = "Alert is no longer active (expired without SMTP notification, or deleted)";
                        var resultInfo = new StringBuilder(msg +":\n");
                        foreach (var alert in expiredAlerts)
                        {
                            var id = alert.Key;
                            resultInfo.AppendFormat("\tAlert ID = {0}\n", id);
                            alert.Value.End = now.TimeOfDay;
                            RemoveAndLogUnactiveAlert(id, msg);
                        }
                        Log.Info(resultInfo.ToString());
                    }
                }
            }
            catch (Exception e)
            {
                Log.ErrorFormat("Exception at {0}: {1}", e.TargetSite, e);
            }
        }

        /// <summary>
        /// Removing the entry first means only one caller logs a given alert. If the ID is not
        /// cached, the method does nothing.
        /// </summary>
        internal void RemoveAndLogUnactiveAlert(int unActiveAlertId, string message)
        {
            try
            {
                if (_queuedAlertTimings.TryRemove(unActiveAlertId, out var alertWaitingTimes))
                {
                    // Each pending entry pairs a recipient URI with the last presence recorded for
                    // it.
                    var pendingRecipients = alertWaitingTimes.PendingRecipients();
                    var logHeader = $"Logging un-active alert:\n{message} at {alertWaitingTimes.End}";
                    lock (RemoveAndLogUnactiveAlertsStringBuilderLock)
                    {
                        var detailedFailures = new StringBuilder();
                        detailedFailures.AppendFormat("\n{0} recipients failed to recieve alert:\n", pendingRecipients.Count);
                        foreach (var recipient in pendingRecipients)
                        {
                            var recipientUri = recipient.Key;
                            // Removes any of this recipient's deliveries still queued in the alert
                            // manager. The debug line is written only when RemoveQueuedAlert
                            // returns true.
                            foreach (var deliveryId in _alertManager.DeliveryIdFor(unActiveAlertId, recipientUri))
                            {
                                if (_alertManager.RemoveQueuedAlert(deliveryId))
                                {
                                    Log.DebugFormat("Removing delivery ID = {0} from queued alerts. Alert ID = {1} is no longer active.", deliveryId, unActiveAlertId);
                                }
                            }
                            var lastPresence = recipient.Value;

                            detailedFailures.AppendFormat("\tFailed recipient {0}\n", recipientUri);
                            detailedFailures.AppendFormat("\tLast known presence: {0}\n", lastPresence);


                            var failures = alertWaitingTimes.GetFailuresFor(recipientUri);
                            var failuresCount = failures.Count;
                            // No attempt succeeded here, so the total attempts equal the failure
                            // count.
                            detailedFailures.AppendFormat("\t\tTotal attempts to send alert: {0} \n", failuresCount);
                            if (failuresCount > 0)
                            {
                                detailedFailures.AppendFormat("\t\tFailed attempts to send alert: {0} \n", failuresCount);
                                var count = 1;
                                foreach (var f in failures)
                                {
                                    detailedFailures.AppendFormat("\t\t\t{0}) {1}\n", count++, f);
                                }
                            }
                        }

                        detailedFailures.AppendFormat("Total time to get presence = {0}\n", alertWaitingTimes.TotalTimeGettingPresence);
                        detailedFailures.AppendFormat("Total elapsed time = {0}\n", alertWaitingTimes.Elapsed);
                        alertWaitingTimes.AppendToLoggingStory(detailedFailures.ToString());
                        AlertSummaryLog.InfoFormat("{0}\n{1}", logHeader, alertWaitingTimes.GetLoggingStory());
                    }
                }
            }
            catch (Exception e)
            {
                Log.ErrorFormat("Exception at {0}: {1}", e.TargetSite, e);
            }
        }

        /// <summary>
        /// This method has no try block of its own; each RemoveAndLogUnactiveAlert call catches its
        /// own errors. Enumerating a ConcurrentDictionary while removing from it does not throw,
        /// and Clear drops any entries added during the loop without logging them.
        /// </summary>
        internal void LogAndClearQueuedAlertTimings()
        {
            AlertSummaryLog.Debug("Alerting is stopping");
            foreach (var aw in _queuedAlertTimings)
            {
                RemoveAndLogUnactiveAlert(aw.Key, "Alerting is stopping");
            }
            _queuedAlertTimings.Clear();
        }
    }
}
