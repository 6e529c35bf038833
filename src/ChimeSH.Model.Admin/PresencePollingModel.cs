using System;
using Chime.Settings;
using ChimeSH.Startup;
using Nancy;

namespace ChimeSH.Model.Admin
{
    /// <summary>
    /// The presence polling settings on the admin page. Polling in application mode needs the directory admin's consent
    /// to Chime's app registration: <see cref="AdminConsentUrl"/> asks for it and returns to this server.
    /// </summary>
    public class PresencePollingModel
    {
        public double PresenceInterval { get; set; }

        public bool PresencePollingDisabled { get; set; }

        public bool ApplicationPresencePollingMode { get; set; }

        public string AdminConsentUrl { get; set; }

        /// <summary>
        /// Built from the current engine settings. The consent redirect is the site base plus the
        /// base path plus a trailing "/". Both query values go through Uri.EscapeDataString, and a
        /// null client ID is sent as an empty value.
        /// </summary>
        public static PresencePollingModel Create(Url requestUrl) => new PresencePollingModel
        {
            PresenceInterval = ChimeSettings.Engine.PresencePollInterval,
            PresencePollingDisabled = ChimeSettings.Engine.DisablePresencePoll,
            ApplicationPresencePollingMode = ChimeSettings.Engine.UseApplicationPresencePolling,
            AdminConsentUrl = PkceAuth.GetAuthority() + "/adminconsent?client_id=" + Uri.EscapeDataString(ChimeSettings.Directory.AzureAD.AzureADClientID ?? string.Empty)
                + "&redirect_uri=" + Uri.EscapeDataString(requestUrl.SiteBase + requestUrl.BasePath + "/")
        };
    }
}
