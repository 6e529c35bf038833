using System;
using System.Net;
using System.Text.RegularExpressions;
using System.Xml.Serialization;

namespace Chime.Settings
{
    /// <summary>
    /// Settings of Chime's web server (ChimeSettings.WebServer).
    /// </summary>
    public class WebServerSection
    {
        private static readonly Regex UrlPattern = new Regex(@"^\s*(?<scheme>https?)://(?<host>\[[^\]]*\]|[^:/\s]+)(:(?<port>\d+))?", RegexOptions.IgnoreCase);

        /// <summary>The HTTP address the web server listens on (an HttpListener prefix, e.g. http://+:80/).</summary>
        public string BaseHttpUrl { get; set; } = "http://127.0.0.1:8080/";

        /// <summary>The HTTPS address the web server listens on; empty for none.</summary>
        public string BaseHttpsUrl { get; set; } = string.Empty;

        /// <summary>Whether HTTP requests are redirected to HTTPS.</summary>
        public bool ForceHttps { get; set; }

        /// <summary>A label shown on the home page (e.g. "Test server").</summary>
        public string ServerLabel { get; set; } = string.Empty;

        /// <summary>Whether the dashboard cache is off.</summary>
        public bool CacheDisabled { get; set; }

        /// <summary>HTTP listener: number of concurrent accepts.</summary>
        public int MaxAccepts { get; set; } = 100;

        /// <summary>HTTP listener: number of requests processed at once.</summary>
        public int MaxRequests { get; set; } = 10000;

        /// <summary>HTTP listener: length of the request queue.</summary>
        public int RequestQueueLimit { get; set; } = 10000;

        /// <summary>SignalR: messages kept per connection.</summary>
        public int SignalRDefaultMessageBufferSize { get; set; } = 1000;

        /// <summary>Address of the service that checks bot registrations (health monitor, dispatcher validation); empty for none.</summary>
        public string BotValidationUrl { get; set; } = string.Empty;

        /// <summary>Key sent to <see cref="BotValidationUrl"/>.</summary>
        public string BotValidationKey { get; set; } = string.Empty;

        /// <summary>Bot Framework OpenID metadata, whose keys sign the activities channels post to the bot endpoint.</summary>
        public string BotOpenIdMetadataUrl { get; set; } = "https://login.botframework.com/v1/.well-known/openidconfiguration";

        /// <summary>Token endpoint where the bots exchange their id and password for a Bot Connector token.</summary>
        public string BotTokenEndpoint { get; set; } = "https://login.microsoftonline.com/botframework.com/oauth2/v2.0/token";

        /// <summary>Address of the Bot Framework Direct Line API (web chat and outside bots).</summary>
        public string DirectLineUrl { get; set; } = "https://directline.botframework.com/";

        /// <summary>
        /// Hands the bot token endpoint and the Direct Line address to the Bot Framework clients.
        /// </summary>
        public void ApplyBotFrameworkAddresses()
        {
            // These are static defaults of the Bot Framework libraries, so they apply to the whole
            // process. Initialize sets them again on every reload.
            Microsoft.Bot.Connector.Authentication.MicrosoftAppCredentials.OAuthEndpoint = BotTokenEndpoint;
            // new Uri throws on a malformed DirectLineUrl.
            Microsoft.Bot.Connector.DirectLine.DirectLineClient.DefaultBaseUri = new Uri(DirectLineUrl);
        }

        /// <summary>
        /// "https://" when an HTTPS address is set, else "http://"; the scheme of the links Chime makes to itself.
        /// </summary>
        [XmlIgnore]
        public string PreferredUriScheme => string.IsNullOrEmpty(BaseHttpsUrl) ? "http://" : "https://";

        /// <summary>
        /// The host name (and port, when it is not the scheme's default) under which Chime is reached: taken from the
        /// HTTPS address when set, else from the HTTP address; a wildcard host (+, *, 0.0.0.0) is replaced by the
        /// machine's name.
        /// </summary>
        public string GetFQDN()
        {
            // HTTPS wins when set, as in PreferredUriScheme, so the scheme and host of GetChimeUrl
            // come from the same address.
            var url = string.IsNullOrEmpty(BaseHttpsUrl) ? BaseHttpUrl : BaseHttpsUrl;
            var match = UrlPattern.Match(url ?? string.Empty);
            if (!match.Success)
            {
                // An address the pattern cannot read (empty, or neither http nor https) gives the
                // machine name with no port.
                return MachineName();
            }

            var host = match.Groups["host"].Value;
            // A wildcard binds every interface and is not a name others can reach.
            if (host == "+" || host == "*" || host == "0.0.0.0")
            {
                host = MachineName();
            }

            var port = match.Groups["port"].Value;
            var scheme = match.Groups["scheme"].Value.ToLowerInvariant();
            var isDefaultPort = string.IsNullOrEmpty(port)
                                || (scheme == "http" && port == "80")
                                || (scheme == "https" && port == "443");

            return isDefaultPort ? host : host + ":" + port;
        }

        /// <summary>
        /// The root address of Chime (scheme, host, port and "/"), e.g. for the health monitor's API calls.
        /// </summary>
        public string GetChimeUrl()
        {
            return PreferredUriScheme + GetFQDN() + "/";
        }

        private static string MachineName()
        {
            try
            {
                // Prefers the DNS host name. If the lookup fails, it falls back to the machine
                // name without a domain.
                return Dns.GetHostEntry(Dns.GetHostName()).HostName;
            }
            catch (Exception)
            {
                return Environment.MachineName;
            }
        }
    }
}
