namespace ChimeSH.Model.Logs
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using Chime.Utils;
    using DataLayer;

    /// <summary>
    /// Model for the log page: the recent file lists, the parsed entries of one file, and per-level
    /// counts of those entries.
    /// </summary>
    public class LogsModelJson
    {
        private const string LogPath = @"./logs";

        public List<LogLine> LogMessages { get; }

        // lync online queues
        public List<Tuple<int, string>> O365Queues { get; }

        public int QueueId { get; }

        public string FileName { get; }

        public List<string> LogFiles { get; }

        public List<LogFileJson> Logs { get; }

        public LogCounts Counts { get; }

        /// <summary>
        /// Base constructor for the model
        /// </summary>
        private LogsModelJson()
        {
            this.LogMessages = new List<LogLine>();
            this.Logs = new List<LogFileJson>();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="LogsModelJson" /> class.
        /// </summary>
        /// <param name="queueId">The queue identifier.</param>
        public LogsModelJson(int queueId) : this(queueId, TodaysQueueLog(queueId))
        {
        }

        /// <summary>
        /// The main-log request uses queue id 0. FileName keeps the raw query value, and its
        /// directory part is dropped only when the file is read.
        /// </summary>
        public LogsModelJson(Nancy.Request request) : this(0, (string)request.Query["filename"] ?? TodaysMainLog())
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="LogsModelJson" /> class.
        /// </summary>
        /// <param name="queueId">The queue identifier</param>
        /// <param name="fileName">Name of the file.</param>
        public LogsModelJson(int queueId, string fileName) : this()
        {
            this.O365Queues = QueueData.Instance.GetLyncOnlineQueueIdsAndNames();
            // LogFiles takes names without '#', non-empty, newest last-write first, at most 100.
            // Logs uses a different size cut (over 100 bytes) and orders by CreatedUTC, so the two
            // lists can differ.
            this.LogFiles = Directory.GetFiles(LogPath, "*.log*").Where(f => f.Contains('#') == false).Where(f => new FileInfo(f).Length > 0).OrderByDescending(File.GetLastWriteTime).Take(100).Select(Path.GetFileName).ToList();
            this.Logs = Directory.GetFiles(LogPath, "*.log*").Where(f => f.Contains('#') == false).Select(f => new FileInfo(f)).Where(f => f.Length > 100).Select(fi => new LogFileJson(fi, this.O365Queues)).OrderByDescending(l => l.CreatedUTC).Take(100).ToList();
            // A missing file gives an empty list, and all counts are then zero.
            var messages = LogsModelJson.GetLogEntries("./logs/" + Path.GetFileName(fileName));
            this.Counts = new LogCounts(messages);
            this.LogMessages = messages;
            this.QueueId = queueId;
            this.FileName = fileName;
        }

        /// <summary>
        /// Gets the today's main log.
        /// </summary>
        /// <returns>name of file</returns>
        private static string TodaysMainLog() => $"debug-{FormatDateString(DateTime.Now)}.log";

        /// <summary>
        /// Gets the today's queue log.
        /// </summary>
        /// <param name="queueId">The queue identifier.</param>
        /// <returns>name of file</returns>
        private static string TodaysQueueLog(int queueId) => $"debug-queue-{queueId}-{FormatDateString(DateTime.Now)}.log";

        /// <summary>
        /// Formats the date string.
        /// </summary>
        /// <param name="date">The date.</param>
        /// <returns>File name formatted date</returns>
        private static string FormatDateString(DateTime date) => $"{date.Month:00}.{date.Day:00}.{date.Year}";

        /// <summary>
        /// Gets the log entries.
        /// </summary>
        /// <param name="path">The path.</param>
        /// <returns>LogLine[].</returns>
        public static List<LogLine> GetLogEntries(string path)
        {
            var entries = new List<LogLine>();
            if (!File.Exists(path))
            {
                return entries;
            }

            using (var fileStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var lsr = new StreamReader(fileStream))
            {
                var lines = new List<string>();
                // Reading runs until EndOfStream, so a last line without a trailing newline is
                // still included.
                while (!lsr.EndOfStream)
                {
                    lines.Add(lsr.ReadLine());
                }

                entries = LogLine.ProcessLogLines(lines);
            }

            // Entries with empty messages are dropped before Counts is built, so Counts covers
            // only the entries shown. Messages returned from here are HTML-encoded, not raw text.
            entries = entries.Where(e => !string.IsNullOrEmpty(e.Message)).ToList();
            foreach (var entry in entries)
            {
                entry.ToHtml();
            }

            return entries;
        }

        public class LogCounts
        {
            public int Fatals { get; }

            public int Errors { get; }

            public int Warns { get; }

            public int Infos { get; }

            public int Debugs { get; }

            public LogCounts(List<LogLine> logs)
            {
                this.Fatals = logs.Count(l => l.Level == LogLevel.Fatal);
                this.Errors = logs.Count(l => l.Level == LogLevel.Error);
                this.Warns = logs.Count(l => l.Level == LogLevel.Warn);
                this.Debugs = logs.Count(l => l.Level == LogLevel.Debug);
                this.Infos = logs.Count(l => l.Level == LogLevel.Info);
            }
        }
    }
}
