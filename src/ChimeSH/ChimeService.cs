/*
 * Hosts the program as a Windows service or as a console process, both through Start and End.
 * Start sets up logging, settings, telemetry and event handlers, then opens the OWIN web host on
 * the configured URLs. It then schedules hourly cleanups, fills the expert pool, loads virtual
 * agents, prepares the session cache, starts all queues, and launches a separate health monitor
 * process. End stops these in roughly reverse order and waits for pending error mails. Static
 * members such as Running, Url and ServiceStartedAt expose the host's state to other code.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using ChimeSH.PresencePolling;
using ChimeSH.Startup;
using Chime.DirectoryServices;
using Chime.Enums;
using Chime.IPC;
using Microsoft.AspNet.SignalR;
using Chime.Reports;
using Chime.Settings;
using Chime.Utils;
using DataLayer;
using static DataLayer.AlertData;
using DataLayer.Data;
using DataLayer.DTOs.Queue;
using DataLayer.Eventing;
using log4net;
using log4net.Config;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.Owin.Hosting;
using QueueBot.Base;
using QueueBot.Core;
using QueueBot.Core.TextResources;
using QueueBot.Interfaces;
using QueueBot.Teams;
using QueueBot.VirtualAgents;
using RazorEngine;
using RazorEngine.Configuration;
using RazorEngine.Text;
using RazorEngine.Templating;

namespace ChimeSH
{
    public class ChimeService : ServiceBase
    {
        private IDisposable _webhost;
        public static string Url;
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        public static DateTime ServiceStartedAt { get; private set; }
        /// <summary>
        /// ServiceStartedAt is set only after the web host starts. Before that it is
        /// default(DateTime), and Uptime measures from year one.
        /// </summary>
        public static TimeSpan Uptime => DateTime.UtcNow - ServiceStartedAt;
        private Timer _uploadCleanTimer;
        private Timer _logCleanTimer;
        public static bool RunAsService;
        public static bool Running { get; private set; }
        private static Process _chimeHealthMonitor;
        public const string ChimeHealthMonitor = "ChimeHealthMonitor.exe";

        private List<ChimeEventHandler> _eventHandlers = new List<ChimeEventHandler>();

        public ChimeService()
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            // Only the service control manager path sets this flag. The console path calls Start
            // directly and leaves it false.
            RunAsService = true;
            Start();
        }

        public void Start()
        {
            Running = true;

            GlobalHost.Configuration.DefaultMessageBufferSize = ChimeSettings.WebServer.SignalRDefaultMessageBufferSize;

            var currentAppVersion = GetType().Assembly.GetName().Version;
            GlobalContext.Properties["ChimeBuildNumber"] = currentAppVersion;
            GlobalContext.Properties["ServerTimeZone"] = TimeZoneInfo.Local.GetUtcOffset(DateTime.UtcNow);

            XmlConfigurator.Configure();

            AppDomain.CurrentDomain.UnhandledException += CurrentDomainOnUnhandledException;

            // All later relative paths resolve against the install directory: settings.xml,
            // UploadedFiles, Plugins and Content/excludelist.txt. A Windows service otherwise
            // starts in the system directory.
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);

            Log.Info("Starting Chime");
            Log.Info("\r\nSystem Information\r\n" + SystemInformation.AsTable(GetType()).ToMinimalString());

            // Settings must be loaded here, because every ChimeSettings read below depends on
            // them.
            XmlConfigurationManager.Initialize("./settings.xml");
            
            CheckAndWriteVersion(currentAppVersion);

            SetupTelemetry();

            // Re-applies the instrumentation key on every settings change, so telemetry can be
            // turned on or off without a restart.
            ChimeSettings.SettingsChanged += (object sender, EventArgs args) => SetupTelemetry();

            Url = ChimeSettings.WebServer.BaseHttpUrl;
            var httpsUrl = ChimeSettings.WebServer.BaseHttpsUrl;
            var options = new StartOptions();
            options.Urls.Add(Url);

            //if specified, open HTTPS port
            if (!string.IsNullOrEmpty(httpsUrl))
            {
                options.Urls.Add(httpsUrl);
            }
            
            // Result blocks until every handler is created. A failure during creation surfaces as
            // an AggregateException and aborts Start before the web host is opened.
            _eventHandlers = ChimeEventHandler.CreateAll().Result;
            ChimeEventHandler.BindAll(_eventHandlers);
            Log.Debug("\r\nEvent Hooks\r\n" + EventQueue.Instance.CallbacksTable().ToMinimalString());

            try
            {
                _webhost = WebApp.Start<Startup.Startup>(options);
            }
            catch (TargetInvocationException ex)
            {
                Log.Fatal($"Exception in {ex.TargetSite.Name}", ex);
                var httpEx = ex.InnerException as HttpListenerException;
                // Error code 32 on the listener is treated as the ports being held by another
                // process and is rethrown with that explanation. Other invocation failures are
                // rethrown unchanged.
                if (httpEx?.ErrorCode == 32)
                {
                    throw new InvalidOperationException("There is another application currently bound as a webserver on the ports used by Chime.\r\n" +
                                                        "Common culprits are another instance of Chime, or the Skype desktop client (Consumer Skype, not Skype for Business)", ex);
                }
                throw;
            }
            catch (Exception ex)
            {
                Log.Fatal($"Exception in {ex.TargetSite.Name}", ex);
                throw;
            }

            ServiceStartedAt = DateTime.UtcNow;
            // The null seed is concatenated as an empty string, so two URLs give "\n\t<http
            // url>\n\t<https url>".
            var addresses = options.Urls.Aggregate((string)null, (current, url) => current + $"\n\t{url}");
            Log.Debug($"Running on {addresses}");

            Globals.SetBaseDir(Directory.GetCurrentDirectory());
            QuestionParser.InitExcludeWords("./Content/excludelist.txt");

            try
            {
                if (!Directory.Exists("./UploadedFiles"))
                {
                    Directory.CreateDirectory("./UploadedFiles");
                }
                // every hour cleanup the uploaded files directory
                _uploadCleanTimer = new Timer(CleanUploads, null, TimeSpan.Zero, new TimeSpan(1, 0, 0));
                _logCleanTimer = new Timer(LogCleaner.CleanupOldLogs, null, TimeSpan.Zero, TimeSpan.FromHours(1));
            }
            catch (Exception ex)
            {
                Log.Error($"Exception in {ex.TargetSite.Name}", ex);
            }

			// The expert pool is filled before the queues start, and AvailableAgentCountForQueue
			// relies on it being loaded.
			ExpertPool.Instance.PopulateExpertPoolOnStartUp();

            // Load Virtual Agents (Chime V3 Extensions)
            try
            {
                // The Plugins folder is created even when virtual agents are disabled. A failure
                // in this block is logged and startup continues.
                if (!Directory.Exists("Plugins"))
                {
                    Directory.CreateDirectory("Plugins");
                }

                if (ChimeSettings.VirtualAgent.EnableVirtualAgents)
                {
                    ExtensionManager.Instance.LoadVirtualAgentsAndUpdateDb();
                }
            }
            catch (Exception ex)
            {
                Log.Error($"Exception in {ex.TargetSite.Name}", ex);
            }
            
            SessionCache.Instance.Initialize();
            // The cache is initialized before it is handed to ConversationSink and before any
            // queue starts.
            ConversationSink.Instance.ActiveSessionCache = SessionCache.Instance;

			QueueController.StartAllQueues();

            StartHealthMonitorProc();

            // Start the AlertData Recipient Scanner and
            // configure it to resolve display names from SIP URIs.
            RecipientWorker.Initialize(uri => ADHelper.Get().GetUserProperty(uri, 
                                                                             NameProperty.SipUri, 
                                                                             NameProperty.DisplayName));

            var config = new TemplateServiceConfiguration
            {
                EncodedStringFactory = new RawStringFactory()
            };

			// Sets the process-wide Razor engine that Dispose releases later.
			Engine.Razor = IsolatedRazorEngineService.Create(new QueueTextResourceTemplater.ConfigCreator(),
															 QueueTextResourceTemplater.SandboxCreator);

			Log.Info($"ChimeService.Start(): Created global IsolatedRazorEngineService");

            // Runs on the thread pool without being awaited, so Start returns without waiting for
            // it.
            Task.Run(() => SessionLoggingData.Instance.FixTransferredTo());

            ApiKeys.ApiKeyStore.Initialize();

            // Start the Teams presence poller
            PresencePoller.InitializePresencePoller(null);
        }

        private void CheckAndWriteVersion(Version version)
        {
            var versionString = version.ToString(3);
            using (var db = DataExtensions.GetContext())
            {
                var recordExists = db.UpdateHistory.FirstOrDefault(v => v.UpdateVersion == versionString) != null;
                // A row is inserted only the first time a given version starts, which leaves one
                // history entry per version.
                if (!recordExists)
                {
                    Log.Debug($"Writing update record for version {versionString}");
                     
                    db.UpdateHistory.InsertOnSubmit(
                        new UpdateHistory
                        {
                            Timestamp = DateTime.UtcNow,
                            UpdateVersion = versionString
                        });
                    db.SubmitChanges();
                }
            }
        }

        private static void SetupTelemetry()
        {
            if (!string.IsNullOrEmpty(ChimeSettings.Logging.ApplicationInsightsKey))
            {
                TelemetryConfiguration.Active.InstrumentationKey = ChimeSettings.Logging.ApplicationInsightsKey;
            }
            else
            {
                // Clearing the key when none is configured replaces any key set before a settings
                // change.
                TelemetryConfiguration.Active.InstrumentationKey = string.Empty;
            }
        }

        protected override void OnStop()
        {
            End();
        }

        public void End()
        {
            try
            {
                // Each step runs only if the steps before it did not throw. ExpertPool and
                // QueueController have their own try blocks so that a failure in one still lets
                // the other stop. A throw from the web host or the recipient worker skips the
                // steps after it, and the outer catch logs it.
                StopHealthMonitorProc();

                Running = false;

                PresencePoller.StopPolling();

                if (_uploadCleanTimer != null)
                {
                    _uploadCleanTimer.Dispose();
                    _uploadCleanTimer = null;
                }
                if (_logCleanTimer != null)
                {
                    _logCleanTimer.Dispose();
                    _logCleanTimer = null;
                }

                try
                {
					ExpertPool.Instance.ShutDown();
                }
                catch (Exception ex)
                {
                    Log.Error($"Exception in {ex.TargetSite.Name}", ex);
                }

                try
                {
                    QueueController.StopAllQueues();
                }
                catch (Exception ex)
                {
                    Log.Error($"Exception in {ex.TargetSite.Name}", ex);
                }

                Log.Debug("Killing webhost on " + Url);
                _webhost.Dispose();
                RecipientWorker.ShutDown();

                ChimeEventHandler.DisposeAll(_eventHandlers);
                _eventHandlers.Clear();
            }
            catch (Exception ex)
            {
                Log.Error($"Exception in {ex.TargetSite.Name}", ex);
            }

            // the error reports raised while stopping are mailed before Chime exits
            SmtpErrorNotifier.WaitForCompletion();
        }

        private void StartHealthMonitorProc()
        {
            try
            {
                // Kill any running instances - when the WinSvc is starting, any previous instances
                // are killed. Same should apply if windows service is restartet.
                var processToKill = ChimeProcess.Find(ChimeHealthMonitor);
                // Every leftover monitor process still running is killed, and the code waits up to
                // 500 ms for each before starting a fresh one.
                foreach (var processIterator in processToKill)
                {
                    if (!processIterator.HasExited)
                    {
                        processIterator.Kill();
                        processIterator.WaitForExit(500);
                    }
                }

                // Start the monitor process.
                _chimeHealthMonitor = new Process
                {
                    StartInfo =
                    {
                        FileName = ChimeHealthMonitor
                    }
                };

                if (!_chimeHealthMonitor.Start())
                {
                    throw new Exception("Unable to start Chime Health Monitor!");
                }

                Log.Debug("Chime Health Monitor started.");
            }
            catch (Exception ex)
            {
                Log.Error($"Exception starting Chime Health Monitor process: {ex}");
                SmtpErrorNotifier.SendErrorMessage("Error starting Chime Health Monitor", ex.ToString());
                // A null field makes StopHealthMonitorProc log an error instead of trying to kill
                // a process.
                _chimeHealthMonitor = null;
            }
        }

        private void StopHealthMonitorProc()
        {
            try
            {
                if (_chimeHealthMonitor != null)
                {
                    _chimeHealthMonitor.Kill();
                    Log.Debug("Chime Health Monitor stopped.");
                }
                else
                {
                    Log.Error($"Chime Health Monitor can't be stopped, it's not running!");
                }
            }
            catch (Exception ex)
            {
                Log.Error($"Exception stopping Chime Health Monitor process: {ex}");
                SmtpErrorNotifier.SendErrorMessage("Error stopping Chime Health Monitor", ex.ToString());
            }
        }

        private void CurrentDomainOnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {

            var ex = (Exception)e.ExceptionObject;
            Log.Error($"Exception in {ex.TargetSite.Name}", ex);
            // Every unhandled exception is logged. An error mail is sent only when the runtime is
            // about to terminate.
            if (e.IsTerminating)
            {
                SmtpErrorNotifier.SendErrorMessage("Chime Terminating: - " + ex.Message, ex.StackTrace);
            }

        }

        private void CleanUploads(object state)
        {
            try
            {
                // Files older than one day are removed. A file uploaded 30 hours ago is deleted;
                // one uploaded 20 hours ago is kept.
                var cutoff = DateTime.UtcNow.AddDays(-1);
                foreach (var f in UploadFileData.Instance.UploadedFilenamesOlderThan(cutoff))
                {
                    try
                    {
                        Log.Debug($"Deleting uploaded file {f}");
                        // Recorded files are deleted from disk only when their directory is
                        // exactly "./UploadedFiles". The database records are removed afterwards
                        // whether or not the disk delete happened.
                        if (Path.GetDirectoryName(f) == "./UploadedFiles") // ensure we are not deleting a file other than in our directory
                        {
                            File.Delete(f);
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Error($"Exception deleting file {f}: {ex.Message}", ex);
                    }
                }

                UploadFileData.Instance.DeleteUploadedFilesOlderThan(cutoff);

                // A second sweep deletes any file in the folder whose creation time is before the
                // cutoff, whether or not the database knows it. Each deletion has its own try, so
                // one failure does not stop the rest.
                var files = Directory.GetFiles("./UploadedFiles")
                    .Select(f => new FileInfo(f))
                    .ToList()
                    .Where(f => f.CreationTimeUtc < cutoff);
                foreach (var f in files)
                    try
                    {
                        Log.Debug($"Deleting uploaded file {f.Name}");
                        f.Delete();
                    }
                    catch (Exception ex)
                    {
                        Log.Error($"Exception deleting {f.Name}: {ex.Message}", ex);
                    }
            }
            catch (Exception ex)
            {
                Log.Error($"Exception in {ex.TargetSite.Name}", ex);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                components?.Dispose();
                _uploadCleanTimer?.Dispose();
                _logCleanTimer?.Dispose();
                // Releases the global Razor engine created in Start.
                Engine.Razor.Dispose();
            }
            base.Dispose(disposing);
        }

        private System.ComponentModel.IContainer components;

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            ServiceName = "Service1";
        }
    }
}
