using System;
using System.Reflection;
using log4net;

namespace Chime.Settings
{
    /// <summary>
    /// Chime's settings, read from settings.xml by <see cref="XmlConfigurationManager.Initialize"/> and written back
    /// by <see cref="Save"/>. Each section is a property (ChimeSettings.Smtp.SmtpServer, ...).
    /// </summary>
    public static class ChimeSettings
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public static WebServerSection WebServer { get; private set; } = new WebServerSection();

        public static DBSection DB { get; private set; } = new DBSection();

        public static EngineSection Engine { get; private set; } = new EngineSection();

        public static LoggingSection Logging { get; private set; } = new LoggingSection();

        public static SmtpSection Smtp { get; private set; } = new SmtpSection();

        public static DirectorySection Directory { get; private set; } = new DirectorySection();

        public static UISection UI { get; private set; } = new UISection();

        public static DebugSection Debug { get; private set; } = new DebugSection();

        public static ChimeHubSection ChimeHub { get; private set; } = new ChimeHubSection();

        public static BotManifestSection BotManifest { get; private set; } = new BotManifestSection();

        public static VirtualAgentSection VirtualAgent { get; private set; } = new VirtualAgentSection();

        public static TextAnalyticsSection TextAnalytics { get; private set; } = new TextAnalyticsSection();

        public static TranslationSection Translation { get; private set; } = new TranslationSection();

        public static SecuritySection Security { get; private set; } = new SecuritySection();

        /// <summary>
        /// Raised after the settings were saved or (re)loaded.
        /// </summary>
        public static event EventHandler SettingsChanged;

        /// <summary>
        /// Writes the settings back to the file they were loaded from (settings.xml) and raises <see cref="SettingsChanged"/>.
        /// </summary>
        public static void Save()
        {
            XmlConfigurationManager.Save();
            OnSettingsChanged();
        }

        /// <summary>
        /// Puts every section back to its defaults (before a file is loaded).
        /// </summary>
        internal static void Reset()
        {
            WebServer = new WebServerSection();
            DB = new DBSection();
            Engine = new EngineSection();
            Logging = new LoggingSection();
            Smtp = new SmtpSection();
            Directory = new DirectorySection();
            UI = new UISection();
            Debug = new DebugSection();
            ChimeHub = new ChimeHubSection();
            BotManifest = new BotManifestSection();
            VirtualAgent = new VirtualAgentSection();
            TextAnalytics = new TextAnalyticsSection();
            Translation = new TranslationSection();
            Security = new SecuritySection();
        }

        internal static void OnSettingsChanged()
        {
            var handlers = SettingsChanged;
            if (handlers == null)
            {
                return;
            }

            foreach (EventHandler handler in handlers.GetInvocationList())
            {
                try
                {
                    handler(null, EventArgs.Empty);
                }
                catch (Exception ex)
                {
                    Log.Error($"Exception in {ex.TargetSite?.Name} handling SettingsChanged", ex);
                }
            }
        }
    }
}
