namespace Chime.Settings
{
    /// <summary>
    /// Settings of logging (ChimeSettings.Logging).
    /// </summary>
    public class LoggingSection
    {
        /// <summary>Application Insights instrumentation key; empty for none.</summary>
        public string ApplicationInsightsKey { get; set; } = string.Empty;

        /// <summary>Whether routing details are left out of the log.</summary>
        public bool DoNotLogRouting { get; set; }

        /// <summary>Whether the messages between Chime and the queue processes are logged.</summary>
        public bool LogIpc { get; set; }

        /// <summary>Whether SignalR events are logged.</summary>
        public bool LogSignalREvents { get; set; }

        /// <summary>Whether the SQL sent to the database is logged.</summary>
        public bool LogSql { get; set; }

        /// <summary>Whether every HTTP request is logged.</summary>
        public bool VerboseLoggingEnabled { get; set; }

        /// <summary>Whether old log files are deleted.</summary>
        public bool PurgeLogFiles { get; set; }

        /// <summary>Age in days from which log files are deleted when <see cref="PurgeLogFiles"/> is on.</summary>
        public int KeepLogsForDays { get; set; } = 30;
    }
}
