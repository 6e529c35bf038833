/*
 * Gathers health data for the admin status page. The constructor runs seven independent checks in
 * parallel (directory, service account, SQL, SMTP, table row counts, the health monitor process
 * and the HTTPS certificate) and waits at most 15 seconds for them. A property whose check has not
 * finished may still be unset when the constructor returns. Each check writes only its own
 * properties, so the concurrent tasks do not share state. Bot traffic, uptime and presence values
 * are read from static sources each time they are accessed.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.DirectoryServices.AccountManagement;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Chime;
using Chime.DirectoryServices;
using Chime.Enums;
using Chime.Settings;
using ChimeSH.Modules;
using ChimeSH.PresencePolling;
using DataLayer;
using DataLayer.DTOs;
using log4net;
using Nancy;
using System.Security.Cryptography.X509Certificates;

namespace ChimeSH.Model.Admin
{
    public class StatusPageModel : AdminPageModel
    {
        public bool HealthMonitorAppAlive { get; private set; }
        public bool DirectoryConnected { get; private set; }
        public string DirectoryError { get; set; }
        public bool ServiceAccountHealthy { get; set; }
        public string ServiceAccountError { get; set; }
        public bool LogOnAsServiceRights { get; set; }
        public bool ServiceAccountIsAdministrator { get; set; }
        public bool ServiceAccountIsEnabled { get; set; }
        public bool SQLConnectionHealthy { get; set; }
        public string DBError { get; set; }
        public string SqlUsername { get; set; }
        public bool SqlWindowAuth { get; set; }
        public string SqlDatabase { get; set; }
        public string SqlServer { get; set; }
        public bool SmtpValid { get; set; }
        public string SmtpErrors { get; set; }
        public List<RowCount> RowCounts { get; set; }
        /// <summary>
        /// ToList copies the current entries on every read, so the page gets a snapshot of the
        /// counters rather than a live view.
        /// </summary>
        public List<KeyValuePair<string, int>> BotTrafficCounts => BotMessagingModule.TrafficCounts.ToList();
        public List<KeyValuePair<string, int>> ServiceUrlCounts => BotMessagingModule.ServiceUrlCounts.ToList();
        public DateTime SystemStarted => ChimeService.ServiceStartedAt;
        public TimeSpan Uptime => ChimeService.Uptime;
        public string SSLFriendlyName { get; set; }
        public string SSLIssuer { get; set; }
        public string SSLSubject { get; set; }
        public string SSLExpiration { get; set; }
        public bool SSLExpired { get; set; }
        public bool SSLExpiringSoon { get; set; }
        
        /// <summary>
        /// Healthy only when the poller has no recorded error and has a cached username, so a
        /// poller that has not yet cached a username reads as unhealthy.
        /// </summary>
        public bool PresenceHealth => PresencePoller.LastError == null && !string.IsNullOrEmpty(PresencePoller.CachedUsername);
        public string PresenceError => PresencePoller.LastError?.Message;
        /// <summary>
        /// Entries are ordered by their poll result value before that value is turned into a
        /// string, so the order follows the value's own comparison rather than alphabetical text
        /// order.
        /// </summary>
        public List<KeyValuePair<string, string>> LastPresenceResults => PresencePoller.LastPollResult.OrderBy(kv => kv.Value).Select(kv => new KeyValuePair<string, string>(kv.Key, kv.Value.ToString())).ToList();
        /// <summary>
        /// Uses the round-trip "o" format; this is null when the poller has no timestamp.
        /// </summary>
        public string LastPresenceTimestampUTC => PresencePoller.LastPollTimestamp?.ToString("o");
        public string PresenceUser => PresencePoller.CachedUsername;
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public StatusPageModel(NancyContext context) : base(AdminPages.Status, context)
        {
            // Task.Run starts each check on a pool thread so all of them run at once, and WhenAll
            // completes only after every one of them has finished.
            var tasks = Task.WhenAll(new[]
            {
                new Action(() => { TestDirectoryService(); }),
                new Action(() => { TestServiceAccount(); }),
                new Action(() => { TestSQL(); }),
                new Action(() => { TestSmtp(); }),
                new Action(() => { RowCounts = EngineData.Instance.GetTableRowCounts(); }),
                new Action(TestHealthMonitorApp),
                new Action(GetSSLInfo)
            }.Select(action => Task.Run(action)).ToArray());

            var timeoutTask = Task.Delay(TimeSpan.FromSeconds(15));
            // Returns when all checks finish or after 15 seconds, whichever comes first. Checks
            // that are still running are not cancelled and can set properties later, and WaitAny
            // does not rethrow exceptions from the tasks.
            Task.WaitAny(tasks, timeoutTask);
        }

        private void GetSSLInfo()
        {
            // The greedy .+ runs to the last colon on the "Certificate Hash" line, and the group
            // captures the rest of that line. The captured text still holds the space after the
            // colon, which Trim removes.
            var thumbprintRegex = new Regex("Certificate Hash .+:(.+)");
            var netShCert = NetShWrapper.GetSSLCert("0.0.0.0:443");
            if (netShCert.Contains("0.0.0.0:443"))
            {
                var match = thumbprintRegex.Match(netShCert);
                if (match.Success)
                {
                    var foundThumbprint = match.Groups[1].Value.Trim();
                    var cert = FindCert(foundThumbprint);
                    if (cert != null)
                    {
                        this.SSLIssuer = cert.Issuer;
                        this.SSLFriendlyName = cert.FriendlyName;
                        this.SSLSubject = cert.Subject;
                        this.SSLExpiration = cert.GetExpirationDateString();
                        // An expired certificate sets only SSLExpired. Otherwise SSLExpiringSoon
                        // is set when expiry falls within one month: a certificate expiring in 20
                        // days sets it, while one expiring in 45 days sets neither flag.
                        if (cert.NotAfter <= DateTime.Now)
                        {
                            this.SSLExpired = true;
                        }
                        else if (cert.NotAfter <= DateTime.Now.AddMonths(1))
                        {
                            this.SSLExpiringSoon = true;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Searches every StoreName under LocalMachine in enum order and returns the certificate
        /// from the first store holding exactly one match. A store with zero or several matches is
        /// skipped, and null means no store qualified.
        /// </summary>
        private static X509Certificate2 FindCert(string foundThumbprint)
        {
            var storeNames = typeof(StoreName).GetEnumValues().Cast<StoreName>();
            foreach (var storeName in storeNames)
            {
                X509Store store = new X509Store(storeName, StoreLocation.LocalMachine);
                try
                {
                    store.Open(OpenFlags.ReadOnly);
                    // validOnly is false, so expired or untrusted certificates are still found,
                    // which lets GetSSLInfo report them as expired.
                    X509Certificate2Collection certs = store.Certificates.Find(X509FindType.FindByThumbprint, foundThumbprint, false);
                    if (certs.Count == 1)
                    {
                        return certs[0];
                    }
                }
                finally
                {
                    // Runs on the early return as well, so every opened store is closed.
                    store.Close();
                }
            }

            return null;
        }

        // For NancyFx Deserialization
        public StatusPageModel()
        {
        }

        internal void TestHealthMonitorApp()
        {
            // True when ChimeProcess.Find returns at least one process for that executable name.
            HealthMonitorAppAlive = Chime.Utils.ChimeProcess.Find("ChimeHealthMonitor.exe").Any();
        }

        internal bool TestSmtp()
        {
            // An unconfigured server counts as valid and carries an explanatory message instead of
            // a failure.
            if (string.IsNullOrEmpty(ChimeSettings.Smtp.SmtpServer))
            {
                SmtpValid = true;
                SmtpErrors = "SMTP server settings are not configured";
                return SmtpValid;
            }


            SmtpErrors = "It was not possible to verify that the SMTP server exists on this address and port.";
            try
            {
                // Connection, TLS or protocol exceptions are logged and leave SmtpValid unchanged,
                // which is false on a freshly built model.
                SmtpValid = TryValidateEmailServer();
            }
            catch (Exception ex)
            {
                Log.Error($"Exception in {ex.TargetSite.Name}", ex);
            }

            // On success the error text is cleared; on failure or exception the message reads "not
            // possible to verify".
            SmtpErrors =  SmtpValid ? string.Empty : "It was not possible to verify that the SMTP server exists on this address and port.";
            return SmtpValid;
        }

        internal bool TestSQL()
        {
            // The display values are copied from the connection string before connecting, so they
            // show even when the connection fails.
            var sqlConnString = ChimeSettings.DB.GetConnectionString();
            SqlServer = sqlConnString.DataSource;
            SqlDatabase = sqlConnString.InitialCatalog;
            SqlWindowAuth = sqlConnString.IntegratedSecurity;
            SqlUsername = sqlConnString.UserID;
            
            try
            {
                // CheckSqlConnection either returns true or throws. A missing database or a failed
                // login therefore lands in DBError, and SQLConnectionHealthy stays false.
                SQLConnectionHealthy = CheckSqlConnection(sqlConnString);
            }
            catch (Exception ex)
            {
                Log.Error($"Exception in {ex.TargetSite.Name}", ex);
                this.DBError = ex.Message;
            }

            return SQLConnectionHealthy;
        }

        internal bool TestServiceAccount()
        { 
            var identity = WindowsIdentity.GetCurrent();
            // For the SYSTEM account the log-on-as-service right is assumed without an LSA query.
            // For other accounts a failed query is logged and leaves the right false.
            if (identity.Name != "NT AUTHORITY\\SYSTEM")
            {
	            try
	            {
		            LogOnAsServiceRights = LSAWrapper.GetRights(identity.Name).Contains("SeServiceLogonRight");
	            }
	            catch (Exception ex)
	            {
		            Log.Error($"Exception in {ex.TargetSite.Name}", ex);
	            }
            }
            else
            {
                LogOnAsServiceRights = true;
            }
            ServiceAccountIsAdministrator = IsServiceAccountLocalAdministrator();
            ServiceAccountIsEnabled = IsServiceAccountEnabled();
            // Healthy only when all three checks pass; this method only ever sets the flag to true
            // and never resets it.
            if (LogOnAsServiceRights && ServiceAccountIsAdministrator && ServiceAccountIsEnabled)
            {
                ServiceAccountHealthy = true;
            }
            // Builds one line for each failed condition, and an empty string when all three pass.
            ServiceAccountError = GetServiceAccountError();
            return ServiceAccountHealthy;
        }

        internal bool TestDirectoryService()
        {
            try
            {
	            // Result blocks this pool thread until the asynchronous test completes. Any
	            // exception marks the directory as disconnected and records its message.
	            DirectoryConnected = ADHelper.Get().TestConnection().Result;
            }
            catch (Exception ex)
            {
	            Log.Error($"Exception in {ex.TargetSite.Name}", ex);
	            DirectoryConnected = false;
	            this.DirectoryError = ex.Message;
            }

            return DirectoryConnected;
        }

        #region Helpers

        /// <summary>
        /// Opens TCP to the configured server and port. Port 465 negotiates TLS before any SMTP
        /// traffic, and every other port talks plain text. Connection and TLS failures propagate to
        /// TestSmtp.
        /// </summary>
        private static bool TryValidateEmailServer()
        {
            var server = Chime.Settings.ChimeSettings.Smtp.SmtpServer;
            var port = Chime.Settings.ChimeSettings.Smtp.SmtpPort;
            using (var client = new TcpClient())
            {
                client.Connect(server, port);

                using (var networkStream = client.GetStream())
                {
                    if (port != 465)
                    {
                        return SmtpLogin(networkStream, server);
                    }

                    using (var sslStream = new SslStream(networkStream))
                    {
                        sslStream.AuthenticateAsClient(server);
                        return SmtpLogin(sslStream, server);
                    }
                }
            }
        }

        /// <summary>
        /// Sends EHLO, treats the first reply line as the greeting and logs it along with any
        /// further lines. It returns false only when a greeting exists and does not start with 220.
        /// A null greeting makes the comparison null rather than false, so it returns true.
        /// </summary>
        private static bool SmtpLogin(Stream stream1, string server)
        {
            using (var writeStream = new StreamWriter(stream1))
            using (var readStream = new StreamReader(stream1))
            {
                var send = "EHLO " + server;

                writeStream.WriteLine(send);
                writeStream.Flush();

                var recv = readStream.ReadLine();
                var greeting = recv;
                Log.Info(recv);

                // Logs the remaining lines of a multiline reply while Peek reports more characters
                // are available.
                while (readStream.Peek() > 0)
                {
                    recv = readStream.ReadLine();
                    Log.Info(recv);
                }

                if (greeting?.StartsWith("220") == false)
                {
                    return false;
                }

                // QUIT is sent only on the success path. Disposing the writer and reader closes
                // the underlying stream either way.
                writeStream.WriteLine("QUIT");
                writeStream.Flush();
                return true;
            }
        }

        /// <summary>
        /// Opens a connection and confirms that the configured database exists by looking up its
        /// name in sys.databases through a parameter. It never returns false: a missing database or
        /// a connection error throws instead.
        /// </summary>
        private static bool CheckSqlConnection(SqlConnectionStringBuilder sqlConnString)
        {
            var query = "SELECT database_id FROM sys.databases WHERE name = @name";
            
            using (var conn = new SqlConnection(sqlConnString.ToString()))
            {
                conn.Open();
                using (var cmd = new SqlCommand(query, conn))
                {
                    // A null parameter value would leave @name unsupplied, so a missing catalog
                    // name is sent as an empty string.
                    cmd.Parameters.AddWithValue("@name", sqlConnString.InitialCatalog ?? string.Empty);
                    var x = cmd.ExecuteScalar();
                    // ExecuteScalar returns null when no row matches, which means no database has
                    // that name.
                    if (x == null)
                    {
                        throw new Exception($"The database {sqlConnString.InitialCatalog} does not exist");
                    }

                    return true;
                }
            }
        }

        private string GetServiceAccountError()
        {
            var result = new StringBuilder();
            if (!LogOnAsServiceRights)
            {
                result.AppendLine("Service account does not have the Log On As A Service permission");
            }

            if (!ServiceAccountIsAdministrator)
            {
                result.AppendLine("Service account is not a local administrator");
            }

            if (!ServiceAccountIsEnabled)
            {
                result.AppendLine("Service account is not enabled");
            }

            return result.ToString();
        }

        /// <summary>
        /// True when any authorization group of the current user principal is the built-in
        /// Administrators SID. An InvalidCastException is treated as administrator, and any other
        /// exception is logged and returns false.
        /// </summary>
        private static bool IsServiceAccountLocalAdministrator()
        {
            try
            { 
                return UserPrincipal.Current.GetAuthorizationGroups().Any(principle =>  principle.Sid.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid));
            }
            catch (InvalidCastException)
            {
	            return true;
            }
            catch (Exception ex)
            {
	            Log.Error($"Exception in {ex.TargetSite.Name}", ex);
                return false;
            }
        }

        private static bool IsServiceAccountEnabled()
        {
	        try
	        {
                // Enabled is nullable; null counts as not enabled. The exception handling matches
                // the administrator check.
                return UserPrincipal.Current.Enabled ?? false;
            }
	        catch (InvalidCastException)
	        {
		        return true;
	        }
	        catch (Exception ex)
	        {
		        Log.Error($"Exception in {ex.TargetSite.Name}", ex);
		        return false;
	        }
        }

        #endregion
    }
}
