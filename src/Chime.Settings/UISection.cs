namespace Chime.Settings
{
    /// <summary>
    /// Settings of the web pages (ChimeSettings.UI).
    /// </summary>
    public class UISection
    {
        /// <summary>Whether agents may pick waiting chats from the dashboard.</summary>
        public bool AgentPickChatAllowed { get; set; }

        /// <summary>Whether guests may see the guest dashboard.</summary>
        public bool AllowGuestDashboard { get; set; }

        /// <summary>Whether guests' photos are hidden.</summary>
        public bool HideSeekerPhoto { get; set; }

        /// <summary>Background image of the home page (a file in Content/Images/Backgrounds).</summary>
        public string BackgroundLogo { get; set; } = string.Empty;

        /// <summary>Layout of the home page (a number).</summary>
        public string HomeLayout { get; set; } = "0";

        /// <summary>Theme of the home page (a number).</summary>
        public string HomeTheme { get; set; } = "0";

        /// <summary>Interval at which the pages refresh, in seconds (10 to 300).</summary>
        public int LongPollInterval { get; set; } = 30;
    }
}
