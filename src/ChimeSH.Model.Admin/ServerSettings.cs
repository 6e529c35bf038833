/*
 * Snapshot of the logging and database settings: each property is set from ChimeSettings when an
 * instance is made, so later changes to the settings don't show in an existing instance.
 */
using Chime.Settings;

namespace ChimeSH.Model.Admin
{
    /// <summary>The server's logging and database settings on the admin page; a new instance holds the current values.</summary>
    public class ServerSettings
    {
        public bool SQLLoggingEnabled { get; set; } = ChimeSettings.Logging.LogSql;

        public bool VerboseHttpLoggingEnabled { get; set; } = ChimeSettings.Logging.VerboseLoggingEnabled;

        public bool VerboseSignalRLoggingEnabled { get; set; } = ChimeSettings.Logging.LogSignalREvents;

        /// <summary>
        /// Inverts DoNotLogRouting, so true here means routing is logged.
        /// </summary>
        public bool VerboseRoutingLoggingEnabled { get; set; } = !ChimeSettings.Logging.DoNotLogRouting;

        public bool LogIpc { get; set; } = ChimeSettings.Logging.LogIpc;

        public bool LogPurgingEnabled { get; set; } = ChimeSettings.Logging.PurgeLogFiles;

        public int LogPurgeDays { get; set; } = ChimeSettings.Logging.KeepLogsForDays;

        public int DBCommandTimeout { get; set; } = ChimeSettings.DB.DBCommandTimeout;
    }
}
