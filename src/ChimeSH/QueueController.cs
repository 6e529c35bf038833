/*
 * Runs one external ChimeQueueHost.exe process per queue ID and tracks each one in static
 * concurrent dictionaries keyed by that ID. StartQueue opens an IPC pipe and launches the host,
 * registers a QueueRecord, and then blocks on its StartupHandle. The handle is released by
 * SignalQueueStarted, by the process Exited handler or by ShutdownQueue, after which StartQueue
 * waits for the pipe. An abnormal-shutdown signal schedules a single delayed restart per queue,
 * guarded by RestartLock and PendingRestartAttempts, while BounceQueue uses RestartingQueues to
 * allow only one manual restart per queue at a time. The remaining methods read or change
 * per-record state: availability, disabled experts and alias status.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Chime.Settings;
using DataLayer;
using log4net;

namespace ChimeSH
{
    public static class QueueController
    {
        /// <summary>
        /// StartAllQueues tries each enabled queue at most this many times before it logs and mails
        /// an error report.
        /// </summary>
        private const int MaxStartRetries = 3;
        /// <summary>
        /// Read once when the type is initialised; it bounds both the wait for the startup signal
        /// and the wait for the pipe in StartQueue, so a single start can block for up to twice
        /// this value.
        /// </summary>
        private static readonly TimeSpan QueueStartupTimeout = ChimeSettings.Engine.QueueStartupLimit;
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private static readonly Random Random = new Random();

        /// <summary>
        /// Returns a random duration between the two bounds, given in either order. For (2, 5) it
        /// computes NextDouble() * 3 + 2, so a draw of 0.5 gives 3.5 seconds and results fall in
        /// [2, 5).
        /// </summary>
        static TimeSpan RandomRestartDelay(double minSeconds, double maxSeconds)
        {
            return TimeSpan.FromSeconds(Random.NextDouble() * Math.Abs(maxSeconds - minSeconds) +
                                        Math.Min(minSeconds, maxSeconds));
        }

        /// <summary>
        /// Used as a set of queue IDs that have a BounceQueue in progress; only the keys are
        /// consulted.
        /// </summary>
        private static readonly ConcurrentDictionary<int, byte> RestartingQueues = new ConcurrentDictionary<int, byte>();
        /// <summary>
        /// Records of started queue hosts, keyed by queue ID. An entry is added after the process
        /// starts and removed by the Exited handler or ShutdownQueue; most lookups below do nothing
        /// or return a default when the ID is absent.
        /// </summary>
        private static readonly ConcurrentDictionary<int, QueueRecord> Queues = new ConcurrentDictionary<int, QueueRecord>();
        /// <summary>
        /// Queue IDs with a delayed restart scheduled, mapped to the scheduled time; the entry is
        /// removed once the attempt ends, whatever its outcome.
        /// </summary>
        private static readonly ConcurrentDictionary<int, DateTime> PendingRestartAttempts = new ConcurrentDictionary<int, DateTime>();
        /// <summary>
        /// Makes the check-then-add on PendingRestartAttempts atomic, so two abnormal-shutdown
        /// signals for one queue schedule only one restart.
        /// </summary>
        private static readonly object RestartLock = new object();


        /// <summary>
        /// Returns null for a queue that is not in Queues instead of throwing.
        /// </summary>
        public static QueueRecord GetQueue(int queueId)
        {
            return Queues.TryGetValue(queueId, out var qr) ? qr : null;
        }

        /// <summary>
        /// Acts only on a queue that is in Queues; for any other ID the call does nothing.
        /// </summary>
        public static void EnableExpertInQueue(int queueId, int expertId)
        {
            if (Queues.TryGetValue(queueId, out var record))
            {
                record.DisabledExperts.Remove(expertId);
            }
        }

        public static void DisableExpertInQueue(int queueId, int expertId)
        {
            if (Queues.TryGetValue(queueId, out var record))
            {
                record.DisabledExperts.Add(expertId);
            }
        }

        /// <summary>
        /// Snapshot of the availability flag of each queue currently in Queues; queues without a
        /// record are absent from the result rather than false.
        /// </summary>
        public static Dictionary<int, bool> GetQueueAvailabilities() =>
            Queues.ToDictionary(kv => kv.Key, kv => kv.Value.Availability);

        /// <summary>
        /// False both when the queue has no record and when its record is marked unavailable.
        /// </summary>
        public static bool IsQueueOnline(int queueID) => Queues.TryGetValue(queueID, out QueueRecord record) && record.Availability;

        private static bool IsQueueRestarting(int queueId) => PendingRestartAttempts.ContainsKey(queueId);

        /// <summary>
        /// Looks at the host process itself rather than the Availability flag: true only when a
        /// record exists whose process has not exited.
        /// </summary>
        public static bool IsQueueProcessRunning(int queueID) => Queues.TryGetValue(queueID, out QueueRecord record) && record.QueueProcess != null && !record.QueueProcess.HasExited;

        public static bool IsExpertDisabledInQueue(int queueId, int expertId)
        {
            // For a queue in Queues the answer comes from the in-memory set that Enable/Disable
            // may have changed; otherwise it falls back to the IsDisabled flags in the stored
            // queue definition.
            return Queues.TryGetValue(queueId, out var record) ? record.DisabledExperts.Contains(expertId) : EngineData.Instance.GetQueueDefinition(queueId).QueueExperts.Where(qe => qe.IsDisabled).Any(qe => qe.ID == expertId);
        }

        public static void SetQueueAvailability(int queueId, bool online)
        {
            if (Queues.TryGetValue(queueId, out QueueRecord record))
            {
                record.Availability = online;
            }
        }

        /// <summary>
        /// The host's report of its startup outcome. Success with a null or empty message is a
        /// clean start, success with a message is a start with warnings, and failure carries the
        /// message as the reason.
        /// </summary>
        public static void SignalQueueStarted(int queueId, bool success, string message = "")
        {
            if (Queues.TryGetValue(queueId, out QueueRecord record))
            {
                if (success)
                {
                    if (string.IsNullOrEmpty(message))
                    {
                        Log.InfoFormat("Queue {0} has started", queueId);
                        record.StartupStatus = StartupStatus.Succeeded(queueId);
                    }
                    else
                    {
                        Log.WarnFormat("Queue {0} has started: warnings: {1}", queueId, message);
                        record.StartupStatus = StartupStatus.SucceededWithWarnings(queueId, message);
                    }
                }
                else
                {
                    Log.ErrorFormat("Queue {0} has failed to start: {1}", queueId, message);
                    record.StartupStatus = StartupStatus.Failed(queueId, message);
                }
                // Set only after StartupStatus is assigned, so the StartQueue waiting on this
                // handle reads the status written just above.
                record.StartupHandle.Set();
            }
            else
            {
                Log.WarnFormat("Received signal that Queue {0} has started, but there is no startupHandle for it", queueId);
            }
        }

        /// <summary>
        /// A normal termination is only logged; an abnormal one schedules one restart attempt 30
        /// seconds later unless one is already pending.
        /// </summary>
        public static void SignalQueueShuttingDown(int queueId, bool terminatingNormally)
        {
            if (!Queues.TryGetValue(queueId, out QueueRecord queue))
            {
                Log.Error("No running queue found with QueueID = " + queueId);
                return;
            }
            var queueName = QueueData.Instance.GetQueueName(queue.QueueId);
            Log.InfoFormat("Queue {0} ({1}) is shutting down {2}", queueName, queue.QueueId, terminatingNormally ? "normally" : "abnormally");

            if (terminatingNormally)
            {
                return;
            }
            
            lock (RestartLock)
            {
                // This check and the TryAdd below sit under the same lock, so concurrent signals
                // cannot both pass it.
                if (IsQueueRestarting(queueId))
                {
                    Log.DebugFormat("Queue {0} ({1}) already  scheduled to attempt restart", queueName, queue.QueueId);
                    return;
                }

                var scheduledTime = DateTime.Now.AddSeconds(30);
                PendingRestartAttempts.TryAdd(queueId, scheduledTime);

                Log.InfoFormat("Queue {0} ({1}) scheduled to attempt restart after delay at {2:yyyy-MM-dd hh:mm:ss}", queueName, queue.QueueId, scheduledTime);
            }
            

            // Runs on the thread pool after the delay and skips the restart when a host process is
            // already running again. Exceptions that StartQueue throws before its own try block,
            // such as read-only mode or an existing record, land in the catch below.
            Task.Delay(TimeSpan.FromSeconds(30)).ContinueWith(task =>
            {
                try
                {
                    if (!IsQueueProcessRunning(queue.QueueId))
                    {
                        Log.InfoFormat("Trying to restart Queue {0} ({1})", queueName, queue.QueueId);
                        StartQueue(queueId, isRestart: true);
                    }
                    else
                    {
                        Log.InfoFormat("Queue {0} ({1}) has been restarted prior to scheduled retry attempt", queueName, queue.QueueId);
                    }
                }
                catch(Exception e)
                {
                    Log.Error("Exception in " + e.TargetSite.Name, e);
                }
                finally
                {
                    // Removed in finally so a later abnormal shutdown can schedule again even if
                    // this attempt threw.
                    PendingRestartAttempts.TryRemove(queueId, out var _);
                }
            });
        }

        /// <summary>
        /// Launches the host and blocks until it reports or times out. Failures inside the try come
        /// back as a failed StartupStatus, while read-only mode and an existing record throw to the
        /// caller.
        /// </summary>
        private static StartupStatus StartQueue(int queueID, bool isRestart = false)
        {
            if (ChimeSettings.Debug.IsReadonly)
                throw new Exception("Chime instance is read-only - readonlyView in settings.xml is true.  Cannot start queues.");

            if (Queues.ContainsKey(queueID))
                throw new InvalidOperationException("BAD! There is already a background Queue running for this ID - this shouldn't happen");

            var queueDef = EngineData.Instance.GetQueueDefinition(queueID);
            // The initial disabled-expert set comes from the stored queue definition; later
            // changes go through the record.
            var disabledExperts = queueDef.QueueExperts.Where(qe => qe.IsDisabled).Select(qe => qe.ID);
            var qRec = new QueueRecord(queueID, disabledExperts);
            try
            {
                var queueName = QueueData.Instance.GetQueueName(queueID);

                // The host receives the queue ID and the configuration file path as its
                // command-line arguments.
                ProcessStartInfo psi = new ProcessStartInfo("ChimeQueueHost.exe", $"{queueID} {XmlConfigurationManager.ConfigFile}");
                // The pipe is started before the process so the host can connect to it; it is
                // awaited only after the startup signal arrives.
                var pipeTask = IpcPipes.Instance.StartPipe(queueID);
                Process p = new Process() { StartInfo = psi, EnableRaisingEvents = true };
                // EnableRaisingEvents above is required for this handler to fire. When a record
                // holds another PID, the exit belongs to a different process and is ignored; when
                // no record exists, the cleanup below still runs.
                p.Exited += (sender, args) =>
                {
                    try
                    {
                        if (Queues.TryGetValue(queueID, out QueueRecord record))
                        {
                            if (record.QueueProcess?.Id == p.Id)
                            {
                                Log.Debug($"ChimeQueueHost for queue {queueID} has exited (PID={p.Id}) - setting queue availability to false");
                                record.Availability = false; // so that Agent GUIs etc know the queue is down
                            }
                            else
                            {
                                Log.Warn($"ChimeQueueHost.exe (PID={p.Id}) for queue {queueID} has exited.  This does not appear to be the correct PID for the queue");
                                return;
                            }
                        }
                        // Keeps a status the host already reported; otherwise it records a failure
                        // so a StartQueue still waiting sees one.
                        qRec.StartupStatus = qRec.StartupStatus ?? StartupStatus.Failed(queueID, "Terminated during startup");
                        qRec.StartupHandle.Set(); // to signal queue start attempt failed
                        Queues.TryRemove(queueID, out var _);
                        IpcPipes.Instance.StopPipe(queueID);
                        QueueBot.Core.ExpertPool.Instance.QueueDead(queueID);

                        IpcPipes.Instance.QueueStopped(queueID);
                    }
                    catch (Exception e)
                    {
                        Log.Error($"Exception in {e.TargetSite.Name}: {e.Message}", e);
                    }
                };

                // Assigned before Start so the Exited handler can compare PIDs.
                qRec.QueueProcess = p;

                p.Start();

                Log.InfoFormat("New Queue process: \n PID: {0} \n For queue {1}", p.Id, queueID);

                Queues.TryAdd(queueID, qRec);

                SessionCache.Instance.EnsureCountsAreZerod(queueID);

                // The wait ends when SignalQueueStarted, the Exited handler or ShutdownQueue sets
                // the handle, or when the timeout passes.
                if (!qRec.StartupHandle.WaitOne(QueueStartupTimeout))
                {
                    return StartupStatus.Failed(queueID, $"Queue {queueName} (ID={queueID}) has not started after {QueueStartupTimeout}");
                }
                if (!pipeTask.Wait(QueueStartupTimeout))
                    return StartupStatus.Failed(queueID, $"Queue {queueName} (ID={queueID}) unable to connect pipe after {QueueStartupTimeout}");
                if (!qRec.StartupStatus.Success)
                {
                    return qRec.StartupStatus;
                }

                // Runs only after a successful start: pushes current chat counts and agent
                // presence to the new host.
                IpcPipes.Instance.SyncActiveChatCounts(queueID);
                IpcPipes.Instance.SendAgentPresenceToQueue(queueID);

                // The recovery email is sent only for calls made with isRestart, which only the
                // scheduled-restart path in SignalQueueShuttingDown passes.
                if (IsQueueProcessRunning(queueID) && isRestart)
                {
                    QueueBot.Base.SmtpErrorNotifier.SendErrorMessage($"Queue {queueName} (ID={queueID}) has restarted successfully", $"{DateTime.UtcNow:o}: Queue {queueName} (ID={queueID}) has restarted successfully after an error");
                }

                return qRec.StartupStatus;
            }
            catch (Exception e)
            {
                Log.ErrorFormat("Error starting queue {0}", queueID);
                Log.Error("Exception in " + e.TargetSite.Name, e);
                return StartupStatus.Failed(queueID, e.Message);
            }
        }

        /// <summary>
        /// Sets the handle first to release any StartQueue still waiting, asks the host over the
        /// pipe to shut down, waits up to 60 000 ms, then kills the process if it has not exited.
        /// </summary>
        public static void ShutdownQueue(int qID)
        {
            try
            {
                if (!Queues.TryGetValue(qID, out QueueRecord queueRecord))
                {
                    Log.DebugFormat("Queue {0} is not currently running", qID);
                    return;
                }

                queueRecord.StartupHandle.Set();

                IpcPipes.Instance.Shutdown(qID);
                if (!queueRecord.QueueProcess.WaitForExit(60_000))
                {
                    Log.Warn($"Queue {queueRecord.QueueId} did not shut down after 60 seconds, killing process {queueRecord.QueueProcess.Id}.");
                    queueRecord.QueueProcess.Kill();
                }
                //(After this thread has been blocked for 60 seconds) - queue session threads have been signalled to shut down normally, and queue objects in the queue engine have had
                //the chance to save their state to DB.  Give all that a chance to happen before killing them brutally
                Queues.TryRemove(qID, out queueRecord);
                SessionCache.Instance.EnsureCountsAreZerod(qID);
                IpcPipes.Instance.StopPipe(qID);
            }
            catch (Exception e)
            {
                Log.Error("Exception in " + e.TargetSite.Name, e);
            }
        }

        public static void StopAllQueues()
        {
            try
            {
                Log.Debug("Stopping all queues");
                // Each shutdown may block for up to 60 seconds, so queues are shut down in
                // parallel over the current keys.
                Parallel.ForEach(Queues.Keys, ShutdownQueue);
            }
            catch (Exception e)
            {
                Log.Error("Exception in " + e.TargetSite.Name, e);
            }
        }
        
        public static void StartAllQueues()
        {
            try
            {
                // Handles each enabled queue independently, with concurrency capped at the
                // processor count; a failure for one queue is caught inside its own delegate.
                Parallel.ForEach(QueueData.Instance.GetQueueIds(QueueFilter.enabled), new ParallelOptions {MaxDegreeOfParallelism = Environment.ProcessorCount}, queueID =>
                {
                    try
                    {
                        var failures = new Dictionary<DateTime, StartupStatus>();
                        // The loop ends on a successful start (by returning), when a host process
                        // is found running, or after MaxStartRetries attempts; every exit other
                        // than the return reaches the error report below.
                        for (var i = 0; i < MaxStartRetries && !IsQueueProcessRunning(queueID); i++)
                        {
                            var startStatus = StartQueue(queueID);
                            if (startStatus.Success)
                            {
                                Log.Info(startStatus);
                                return;
                            }

                            // Keyed by the UTC failure time so the report can list failures in
                            // order.
                            failures[DateTime.UtcNow] = startStatus;
                            Log.Error(startStatus);
                            // Waits a random 2 to 5 seconds between attempts.
                            Thread.Sleep(RandomRestartDelay(2, 5));
                        }

                        var queueName = QueueData.Instance.GetQueueName(queueID);

                        // Each failure line is the UTC time in "u" format, a colon, and the status
                        // text.
                        var emailBody = $"Could not start the queue {queueName} ({queueID}) after {MaxStartRetries} attempts" + Environment.NewLine +
                                        failures.OrderBy(r => r.Key).Aggregate(string.Empty,
                                            (s, pair) => s + pair.Key.ToString("u") + ": " + pair.Value + Environment.NewLine);
                        Log.Error(emailBody);

                        QueueBot.Base.SmtpErrorNotifier.SendErrorMessage($"Error starting queue {queueName} ({queueID})", emailBody);

                    }
                    catch (Exception e)
                    {
                        Log.ErrorFormat("Error starting queue {0}", queueID);
                        Log.Error("Exception in " + e.TargetSite.Name, e);
                    }
                });
            }
            catch (Exception e)
            {
                Log.Error("Exception in " + e.TargetSite.Name, e);
            }
        }

        /// <summary>
        /// Manual restart. It throws InvalidOperationException when a bounce of the same queue is
        /// already running, when the license is missing or expired, or when the start fails, and a
        /// plain Exception carrying the details when the start succeeds with warnings. The queue is
        /// shut down before the license checks, so a license failure leaves it stopped.
        /// </summary>
        public static void BounceQueue(int qID)
        {
            var acquiredLock = false;
            try
            {
                // acquiredLock becomes true only when this call added the key, so the finally
                // block removes only its own marker.
                if (!(acquiredLock = RestartingQueues.TryAdd(qID, 0x0)))
                {
                    throw new InvalidOperationException($"Queue {qID} is already being restarted, please wait");
                }
                ShutdownQueue(qID);
                // A queue that is not enabled stays shut down.
                if (QueueData.Instance.GetQueueIds(QueueFilter.enabled).Contains(qID))
                {
                    var queueLicense = QueueData.Instance.GetQueueLicense(qID);
                    if (queueLicense == null)
                    {
                        throw new InvalidOperationException($"No license assigned to the the queue");
                    }
                    if (queueLicense.expired)
                    {
                        throw new InvalidOperationException($"License is expired for queue");
                    }
                    Log.DebugFormat("Reloading queue {0}", qID);

                    var startRec = StartQueue(qID);
                    if (!startRec.Success)
                    {
                        // A failed start also marks the queue disabled in stored data before the
                        // exception is thrown.
                        QueueData.Instance.SetEnabled(qID, false);
                        throw new InvalidOperationException($"Failed to start queue: {startRec.Details}");
                    }

                    if (startRec.Success && startRec.HasWarnings)
                    {
                        throw new Exception(startRec.Details);
                    }
                }
                else
                {
                    Log.DebugFormat("Queue {0} is not enabled", qID);
                }
            }
            finally
            {
                if (acquiredLock)
                {
                    RestartingQueues.TryRemove(qID, out _);
                }
            }
        }

        /// <summary>
        /// Replaces the running queue's alias status list wholesale.
        /// </summary>
        public static void UpdateAliases(QueueBot.Interfaces.AliasStateEventArgs args)
        {
            if (Queues.TryGetValue(args.QueueId, out QueueRecord qr))
            {
                qr.AliasStatus = args.DispatcherStatus;
            }
            else
            {
                Log.Warn($"No active queue found for queue ID {args.QueueId}");
            }
        }

        /// <summary>
        /// Fills each status entry in place with the live session count and a bot name, taken from
        /// the matching alias credential's username or else from the URI text, and returns the list
        /// held in the record. A queue with no record gets a new empty list.
        /// </summary>
        public static List<QueueBot.Interfaces.AliasDispatcherHealth> GetAliasHealth(int queueId)
        {
            if (Queues.TryGetValue(queueId, out QueueRecord qr))
            {
                var aliasCredentials = AlertData.Instance.GetAliasesFor(queueId);
                foreach (var status in qr.AliasStatus)
                {
                    status.ActiveSessions = SessionCache.Instance.ActiveSessionCount(queueId, status.URI);
                    status.BotName = aliasCredentials.FirstOrDefault(c => (Chime.Enums.SipUri)c.Uri == status.URI)?.Username ?? status.URI.ToString();
                }
                return qr.AliasStatus;
            }
            else
            {
                return new List<QueueBot.Interfaces.AliasDispatcherHealth>();
            }
        }

        /// <summary>
        /// Has the same effect as EnableExpertInQueue: it removes the expert from the record's
        /// disabled set.
        /// </summary>
        public static void RemoveAgent(int queueId, int expertID)
        {
            if (Queues.TryGetValue(queueId, out QueueRecord record))
            {
                record.DisabledExperts.Remove(expertID);
            }
        }
    }
}
