/*
 * Runs as a console process that polls a Chime web server on two timers and emails alerts when
 * something fails. Main loads logging and settings, builds one shared HttpClient aimed at the
 * configured Chime URL, starts a health poll and a dispatcher bot check, and then keeps the
 * process alive. The health poll fetches a status document. Through the shared
 * _lastError/_previousError pair, it mails only on the second identical failure in a row. The bot
 * check builds a ValidateDispatcherModel for each set of queue credentials, and Validate picks a
 * platform validator; TeamsValidator fetches a Bot Framework token, can open a Direct Line
 * conversation, then posts to a validation endpoint.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Net.Http;
using DataLayer;
using DataLayer.DTOs;
using DataLayer.DTOs.Alert;
using DataLayer.DTOs.Health;
using log4net;
using Microsoft.Bot.Connector.DirectLine;
using Newtonsoft.Json;
using QueueBot.Base;
using System.Text;
using System.Threading.Tasks;
using Chime.Settings;
using static QueueBot.Base.SmtpErrorNotifier;

namespace ChimeHealthMonitor
{
    /// <summary>
    /// All state here is static and shared by both timer callbacks and HandleException, so
    /// connection failures from the dispatcher check and from the health poll feed the same
    /// last-error pair.
    /// </summary>
    public class ChimeHealthMonitor
    {
        private static Uri _chimeUrl;
        private static readonly ILog Log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// _lastError holds the most recent failure text and _previousError the one before it.
        /// Starting both as empty strings means the first real failure never matches _lastError, so
        /// it never mails on its own.
        /// </summary>
        private static string _lastError = "";
        private static string _previousError = "";
        private static HttpClient _httpClient;

        /// <summary>
        /// Called after a successful health poll so the next failure starts the two-in-a-row count
        /// afresh; null differs from any non-null status in ShouldSendMail.
        /// </summary>
        public static void ClearErrors()
        {
            _previousError = null;
            _lastError = null;
        }

        static void Main()
        {
            // Stores the assembly version in a log4net global property, which log layouts can
            // print with each entry.
            GlobalContext.Properties["ChimeBuildNumber"] = $"Chime for Lync build number {typeof(ChimeHealthMonitor).Assembly.GetName().Version}{Environment.NewLine}";
            log4net.Config.XmlConfigurator.Configure();
            // Settings must be loaded before GetChimeUrl runs below and before either timer fires,
            // since both callbacks read ChimeSettings.
            Chime.Settings.XmlConfigurationManager.Initialize("./settings.xml");
            AppDomain.CurrentDomain.UnhandledException += CurrentDomainOnUnhandledException;
            _chimeUrl = new Uri(ChimeSettings.WebServer.GetChimeUrl());
            // Relative request paths in HealthCheck resolve against BaseAddress, and the
            // two-minute timeout bounds how long one poll can block its timer thread.
            _httpClient = new HttpClient {
                Timeout = new TimeSpan(0, 2, 0),
                BaseAddress = _chimeUrl
            };
            // The health poll first runs after five minutes and then every two and a half minutes;
            // the bot check runs five seconds after start and then hourly. The timers are
            // referenced only by these using blocks, so the endless loop below keeps them from
            // being disposed and the process from exiting.
            using (new Timer(HealthCheck, null, new TimeSpan(0, 5, 0), new TimeSpan(0, 2, 30)))
            using (new Timer(DispatcherBotCheck, null, new TimeSpan(0, 0, 5), TimeSpan.FromHours(1.0)))
            {
                Log.Debug("Chime Health Monitor started.");
                while (true)
                {
                    Thread.Sleep(500);
                }
            }
        }

        /// <summary>
        /// Holds one failed bot validation for the email. Only failures are added to the list, so
        /// Ok is false in every entry built here.
        /// </summary>
        public class DispatcherCheckStatus
        {
            public QueueLoginCredentials QueueLoginCredentials { get; set; }
            public string QueueName { get; set; }
            public bool Ok { get; set; }
            public string ResultMessage { get; set; }
        }


        /// <summary>
        /// Declared async void to fit the TimerCallback signature. Nothing awaits it, so errors
        /// have to be handled inside this try block.
        /// </summary>
        private static async void DispatcherBotCheck(object state)
        {
            try
            {
                List<DispatcherCheckStatus> results = new List<DispatcherCheckStatus>();
                var queueNames = QueueData.Instance.QueueNames();

                // Each queue id returned for QueueFilter.Disabled contributes its alias
                // credentials plus its own login credentials, flattened into one sequence.
                // SelectMany is lazy, so the per-queue data calls run as the loop enumerates.
                var credentials = QueueData.Instance.GetQueueIds(QueueFilter.Disabled)
                    .SelectMany(id => AlertData.Instance.GetAliasesFor(id).Append(AlertData.Instance.GetLoginCredentialsForQueue(id)));

                foreach(var cred in credentials) 
                {
                    // Validations run one after another, each awaited before the next starts.
                    string resultMessage = await (new ValidateDispatcherModel
                    {
                        domain = cred.Domain,
                        sip = cred.Uri,
                        password = cred.ClearPassword,
                        platformType = PlatformTypes.Teams,
                        server = cred.ServerFQDN,
                        username = cred.Username
                    }).Validate();
                    // Any return text other than exactly "Success" counts as a failure, and that
                    // text becomes the message shown in the email.
                    if(!resultMessage.Equals("Success"))
                    {
                        Log.Error($"Failed to validate dispatcher: {cred.Username} {cred.BotId}\n\t{resultMessage}");
                        string queueName = string.Empty;
                        // Credentials without a queue id keep the empty queue name.
                        if(cred.QueueId.HasValue) {
                            queueNames.TryGetValue(cred.QueueId.Value, out queueName);
                        }
                        results.Add(new DispatcherCheckStatus {
                            QueueLoginCredentials = cred,
                            Ok = false,
                            ResultMessage = resultMessage,
                            QueueName = queueName
                        });
                    }
                }
                // One email lists every failed bot. This path does not go through ShouldSendMail,
                // so it mails on every hourly run that finds a failure.
                if (results.Any())
                {
                    string message = GenerateErrorEmail(results, DateTime.UtcNow);
                    SendErrorMessage("Chime Health Monitor: Problem Detected with Queue Dispatcher Bots", message);                    
                }
            }
            catch (Exception ex)
            {
                Log.Error("Exception in " + ex.TargetSite.Name, ex);
                // When the first inner exception is an HttpRequestException, this walks down to
                // the innermost exception so the alert carries the root cause rather than the
                // outer wrapper text.
                if (ex.InnerException != null && ex.InnerException.GetType() == typeof(HttpRequestException))
                {
                    while (ex.InnerException != null)
                    {
                        ex = ex.InnerException;
                    }
                }
                HandleException(ex); 
            }
        }

        private static void HealthCheck(object stateInfo)
        {
            try
            {
                // .Result blocks this timer thread until a response arrives or the two-minute
                // timeout ends. A timeout or connection failure surfaces as an AggregateException,
                // handled in the catch below.
                HttpResponseMessage response = _httpClient.GetAsync("Chime/API/Health/Status/HealthMonitor").Result;
                // The body is parsed before the status code is checked, because the alert for a
                // failing status is built from the HealthMonitor carried in that same response.
                HealthMonitor healthMonitor = JsonConvert.DeserializeObject<HealthMonitor>(response.Content.ReadAsStringAsync().Result);
                string healthMonitorString = healthMonitor.ToString();
                if (response.IsSuccessStatusCode)
                {
                    Log.Debug($"{Environment.NewLine}{healthMonitorString}");
                    ClearErrors();
                }
                else
                {
                    Log.Error($"{Environment.NewLine}{healthMonitorString}");

                    // Example: statuses A, A, A, B, B mail on the second A and on the second B
                    // only. The first A sees _lastError still empty, and the third A sees
                    // _previousError already equal to A.
                    if (ShouldSendMail(healthMonitorString))
                    {
                        SetLastError(healthMonitorString);
                        string message = GenerateErrorEmail(healthMonitor, DateTime.UtcNow);
                        SendErrorMessage("Chime Health Monitor: Problem Detected", message);
                    }
                    else
                    {
                        // The status is recorded even when no mail goes out, which is what lets
                        // the next identical failure trigger the alert.
                        SetLastError(healthMonitorString);
                        Log.Debug("Duplicate error, not sending alert email");
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("Exception in " + ex.TargetSite.Name, ex);
                if (ex.InnerException != null && ex.InnerException.GetType() == typeof(HttpRequestException))
                {
                    while (ex.InnerException != null)
                    {
                        ex = ex.InnerException;
                    }
                }
                HandleException(ex);
            }
        }

        /// <summary>
        /// Shares the duplicate filter with HealthCheck, so exception messages and health status
        /// strings are tracked in the same two-entry history.
        /// </summary>
        private static void HandleException(Exception ex)
        {
            if (ShouldSendMail(ex.Message))
            {
                SetLastError(ex.Message);
                SendErrorMessage("Chime Health Monitor - Error Connecting to Chime API", $"Chime Health Monitor app could not connect to Chime API at {_chimeUrl}! Please check that Chime is running and has a valid SSL certificate.\n\n" + ex.Message);
            }
            else
            {
                SetLastError(ex.Message);
                Log.Debug("Duplicate error, not sending alert email");
            }
        }

        /// <summary>
        /// Order matters: _lastError shifts into _previousError before it is replaced, so the pair
        /// always holds the last two statuses.
        /// </summary>
        public static void SetLastError(string status)
        {
            _previousError = _lastError;
            _lastError = status;
        }

        /// <summary>
        /// True only when status equals the last one but not the one before it, that is, on its
        /// second consecutive occurrence. Callers must call this before SetLastError, since
        /// afterwards _lastError would always match.
        /// </summary>
        public static bool ShouldSendMail(string status)
        {
            return string.Equals(_lastError, status) && !string.Equals(_previousError, status);
        }

        private static string GenerateErrorEmail(List<DispatcherCheckStatus> botErrors, DateTime time)
        {
            StringBuilder message = new StringBuilder();
            // The R format prints the UTC time in RFC 1123 form.
            message.AppendLine($"Chime Service Health Issue detected at: {time:R}\r\nOn: {ChimeSettings.WebServer.GetFQDN()}");
            message.AppendLine();
            message.AppendLine("Dispatcher Bot Errors:");
            foreach (var error in botErrors) {
                message.AppendLine("\t" + $"{error.QueueLoginCredentials.Username} {error.QueueLoginCredentials.BotId} - assigned to Queue {error.QueueName} ID={error.QueueLoginCredentials.QueueId}:");
                message.AppendLine("\t\t" + $"{error.ResultMessage}");
            }
            return message.ToString();
        }


        /// <summary>
        /// Builds the health alert in two parts: first only the failing system fields and failing
        /// queues, then a full listing of every field. A field whose Status is false shows its
        /// Details, or the word Error when Details is null.
        /// </summary>
        private static string GenerateErrorEmail(HealthMonitor healthMonitor, DateTime time)
        {
            StringBuilder message = new StringBuilder();
            message.AppendLine($"Chime Service Health Issue detected at: {time:R}\r\nOn: {ChimeSettings.WebServer.GetFQDN()}");
            message.AppendLine();
            if (!healthMonitor.System.OK)
            {
                message.AppendLine("System Errors:");
                foreach (var statusField in healthMonitor.System.Fields)
                {
                    if (!statusField.Value.Status)
                    {
                        message.Append("\t" + statusField.Key + ": " + (statusField.Value.Details ?? "Error") + "\r\n");
                    }
                }
                message.AppendLine();
            }
            // Queues are chosen by their own Ok flag, but within a listed queue only fields with
            // Status false are printed, so a queue marked not OK with no failing fields shows just
            // its name.
            if (healthMonitor.Queues.Any(q => !q.Ok))
            {
                message.AppendLine("Queue Errors:");
                foreach (var queue in healthMonitor.Queues.Where(q => !q.Ok))
                {
                    message.Append("\t" + queue.Name + ":\r\n");
                    foreach (var statusField in queue.Fields)
                    {
                        if (!statusField.Value.Status)
                        {
                            message.Append("\t\t" + statusField.Key + ": " + (statusField.Value.Details ?? "Error") + "\r\n");
                        }
                    }
                }
            }
            // The full listing repeats every field, passing ones included, so the failures can be
            // read in context.
            message.AppendLine("Full Status:");

            message.Append("\tSystem Status: " + (healthMonitor.System.OK ? "OK" : "Error") + "\r\n");
            foreach (var statusField in healthMonitor.System.Fields)
            {
                message.Append("\t\t" + statusField.Key + ": " + (statusField.Value.Status ? "OK" : statusField.Value.Details ?? "Error") + "\r\n");
            }

            message.AppendFormat("\tQueue Statuses:\r\n");
            foreach (var queue in healthMonitor.Queues)
            {
                message.Append("\t\t" + queue.Name + ":\r\n");
                foreach (var statusField in queue.Fields)
                {
                    message.Append("\t\t\t" + statusField.Key + ": " + (statusField.Value.Status ? "OK" : statusField.Value.Details ?? "Error") + "\r\n");
                }
            }

            return message.ToString();
        }

        /// <summary>
        /// Every unhandled exception is logged, but mail goes out only when the runtime reports
        /// that the process is terminating.
        /// </summary>
        private static void CurrentDomainOnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Exception ex = (Exception)e.ExceptionObject;
            Log.Error("Exception in " + ex.TargetSite.Name, ex);
            if (e.IsTerminating)
            {
                SendErrorMessage("Chime Health Monitor terminating", ex.Message + "\n\n" + ex.StackTrace);
            }
        }

    }

    /// <summary>
    /// Carries one bot's credentials into validation. DirectLineSecret returns the domain value,
    /// and sip is used as the bot app id, which TeamsValidator requires to be a GUID.
    /// </summary>
    public class ValidateDispatcherModel
    {
        public string server { get; set; }
        public string username { get; set; }
        public string password { get; set; }
        public string domain { get; set; }
        public string DirectLineSecret => domain;
        public string sip { get; set; }
        public PlatformTypes platformType { get; set; }

        public async Task<string> Validate()
        {
            return await CreateValidator().Validate();
        }

        /// <summary>
        /// Only Teams is handled. Any other platformType throws NotSupportedException, which
        /// Validate lets propagate to its caller.
        /// </summary>
        IDispatcherValidator CreateValidator()
        {
            switch (platformType)
            {
                case PlatformTypes.Teams:
                    return new TeamsValidator(this);
                default:
                    throw new NotSupportedException("This platform type is not currently supported");
            }
        }

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this, Formatting.Indented);
        }

    }

    interface IDispatcherValidator
    {
        Task<string> Validate();
    }

    /// <summary>
    /// Reports problems as returned text rather than thrown exceptions. It returns "Success" only
    /// after the token fetch, the optional Direct Line check and the validation post all pass.
    /// </summary>
    class TeamsValidator : IDispatcherValidator
    {
        const string BotFrameworkBaseUri = "https://smba.trafficmanager.net/amer/";
        ValidateDispatcherModel Model { get; }
        static readonly ILog Log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public TeamsValidator(ValidateDispatcherModel model)
        {
            Model = model;
        }

        public async Task<string> Validate()
        {
            // Checked first because MicrosoftAppCredentials uses sip as the app id; a non-GUID
            // value is reported without any network call.
            if (!Guid.TryParse(Model.sip, out _))
            {
                Log.Error($"Bot id is not a GUID: {Model.sip}");
                return $"Bot id is not a GUID: {Model.sip}";
            }

            if (string.IsNullOrEmpty(Model.password))
            {
                return $"You must provide the Bot password";
            }

            try
            {
                // Registers the Bot Framework service URL as trusted until DateTime.MaxValue so
                // that the connector library attaches credentials to calls to it.
                Microsoft.Bot.Connector.Authentication.AppCredentials.TrustServiceUrl(BotFrameworkBaseUri, DateTime.MaxValue);
                Microsoft.Bot.Connector.Authentication.MicrosoftAppCredentials credentials = new Microsoft.Bot.Connector.Authentication.MicrosoftAppCredentials(Model.sip, Model.password);
                // Forces a fresh token request instead of a cached one, so a wrong password fails
                // here on every run.
                await credentials.GetTokenAsync(true);

                // Check webchat secret if provided
                if (!string.IsNullOrEmpty(Model.DirectLineSecret))
                {
                    var directLineClient = new DirectLineClient(Model.DirectLineSecret);
                    // Starting a conversation tests the secret. A null result is turned into an
                    // exception so the general catch below reports it.
                    var conversation = await directLineClient.Conversations.StartConversationAsync();
                    if (conversation == null)
                    {
                        throw new InvalidOperationException("Incorrect DirectLine webchat secret");
                    }

                }
            }
            catch (HttpRequestException httpEx)
            {
                // Uses the inner exception's message when there is one, otherwise the
                // HttpRequestException's own.
                var message = $"Exception connecting to Bot Framework Direct-Line API: " + (httpEx.InnerException?.Message ?? httpEx.Message);
                if (httpEx.InnerException is WebException webEx)
                { 
                    if(webEx.Response != null) { 
                        var headerBuilder = new StringBuilder();
                        foreach (string key in webEx.Response.Headers.AllKeys)
                        {
                            headerBuilder.AppendLine($"{key}: {webEx.Response.Headers[key]}");
                        }

                        var contents = string.Empty;
                        var stream = webEx.Response.GetResponseStream();
                        // The body is read only when the server declared a positive length; a
                        // response with unknown length (-1) is logged without its body.
                        if (webEx.Response.ContentLength > 0 && stream != null)
                        {
                            using (var streamReader = new System.IO.StreamReader(stream))
                            {
                                contents = streamReader.ReadToEnd();
                            }
                        }

                        Log.Error($"{message}\r\n" + $"Response from {webEx.Response.ResponseUri}\r\n" + $"{headerBuilder}" + $"{contents}", httpEx);
                    } else
                    {
                        Log.Error($"{message}", httpEx);
                    }
                } 
                else
                {
                    Log.Error(message, httpEx);
                }
                return message;
            }
            catch (Exception ex)
            {
                Log.Error($"Exception in " + ex.TargetSite.Name, ex);
                // When the inner exception is an ADAL service exception, its message is appended
                // to the outer one in the returned text.
                var adalEx = ex.InnerException as Microsoft.IdentityModel.Clients.ActiveDirectory.AdalServiceException;
                if (adalEx != null)
                {
                    return $"{ex.Message}.\n{adalEx.Message}";
                }
                else
                {
                    return $"{ex.Message}";
                }
            }

            // Reached only when both checks above succeed, since each catch returns. Posts this
            // server's bot endpoint to the configured validation URL with its key header, and
            // .Result blocks the thread inside this async method.
            using (var httpClient = new HttpClient())
            {
                httpClient.DefaultRequestHeaders.Add("x-functions-key", ChimeSettings.WebServer.BotValidationKey);
                var response = httpClient.PostAsync(ChimeSettings.WebServer.BotValidationUrl, new StringContent(JsonConvert.SerializeObject(new
                {
                    botEndpoint = $"https://{ChimeSettings.WebServer.GetFQDN()}/Chime/bot/api/messages",
                }), UTF8Encoding.UTF8, "application/json")).Result;
                if (!response.IsSuccessStatusCode)
                {
                    var result = response.Content.ReadAsStringAsync().Result;
                    Log.Warn($"Request to {ChimeSettings.WebServer.BotValidationUrl}: {response.StatusCode} {response.ReasonPhrase}: {result}");
                    // A 401 is reported as a bad key. Other failures return the response body, or
                    // the status code and reason phrase when the body is empty.
                    if (response.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        Log.Error($"Invalid Key for Instant Bot Validation API");
                        return $"Invalid Key for Instant Bot Validation API";
                    }
                    else if (string.IsNullOrEmpty(result))
                    {
                        return $"{response.StatusCode} {response.ReasonPhrase}";
                    }
                    else
                    {
                        return $"{result}";
                    }
                }
                Log.Info($"Request to {ChimeSettings.WebServer.BotValidationUrl}: Successful");
            }

            return "Success";
        }
    }
}
