/*
 * Describes one log file as read-only strings: its name, a readable size, its UTC creation time in
 * the ISO 8601 round-trip ("O") format, and a category derived from the file name. The constructor
 * reads all of these from the FileInfo once. The category lookup turns a queue id embedded in the
 * name into that queue's name using the supplied (id, name) pairs.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ChimeSH.Model.Logs
{
    public class LogFileJson
    {
        public LogFileJson(FileInfo fi, List<System.Tuple<int, string>> o365Queues)
        {
            Filename = fi.Name;
            Size = GetSize(fi.Length);
            CreatedUTC = fi.CreationTimeUtc.ToString("O");
            Type = GetLogType(fi.Name, o365Queues);
        }

        public string Filename { get; }

        public string Type { get; }

        public string Size { get; }

        public string CreatedUTC { get; }

        /// <summary>
        /// Indexed by the power of 1024 computed in GetSize, so index 1 is KB and index 2 is MB.
        /// </summary>
        private static readonly string[] SizeSuffixes = {"bytes", "KB", "MB", "GB", "TB", "PB", "EB", "ZB", "YB"};

        private static string GetSize(long bytes)
        {
            if (bytes < 0) return "-" + GetSize(-bytes);
            if (bytes == 0) return "0 Bytes";
            // This is the floor of log base 1024, so 1536 bytes gives mag 1. The shift below then
            // divides by 1024^mag, which gives "1.50 KB".
            var mag = (int) System.Math.Log(bytes, 1024);
            var adjustedSize = (decimal) bytes / (1L << (mag * 10));

            // Values that would print as 1000 or more move up one unit: 1,048,000 bytes is 1023.44
            // KB, which becomes "1.00 MB".
            if (System.Math.Round(adjustedSize, 2) >= 1000)
            {
                mag += 1;
                adjustedSize /= new decimal(1024);
            }

            return string.Format("{0:n2} {1}", adjustedSize, SizeSuffixes[mag]);
        }

        private static string GetLogType(string filename, List<System.Tuple<int, string>> o365Queues)
        {
            // Queue-specific names are tested before the general "debug-" and "sql-" checks,
            // because those substrings also occur inside them.
            if (filename.Contains("debug-queue-"))
            {
                int queueId;
                // For "debug-queue-7-<stamp>.log", removing the prefix and taking the text before
                // the first dash leaves "7". If that text doesn't parse, or the id isn't in
                // o365Queues, the plain label is returned.
                if (int.TryParse(filename.Replace("debug-queue-", string.Empty).Split('-').FirstOrDefault(),
                    out queueId))
                {
                    var queue = o365Queues.FirstOrDefault(q => q.Item1 == queueId);
                    if (queue != null)
                    {
                        return "Queue Debug (" + queue.Item2 + ")";
                    }
                }

                return "Queue Debug";
            }

            if (filename.Contains("debug-"))
            {
                return "Chime Debug";
            }

            if (filename.Contains("sql-queue-"))
            {
                int queueId;
                if (int.TryParse(filename.Replace("sql-queue-", string.Empty).Split('-').FirstOrDefault(),
                    out queueId))
                {
                    var queue = o365Queues.FirstOrDefault(q => q.Item1 == queueId);
                    if (queue != null)
                    {
                        return "Queue SQL (" + queue.Item2 + ")";
                    }
                }

                return "Queue SQL";
            }

            if (filename.Contains("sql-"))
            {
                return "Chime SQL";
            }

            if (filename.Contains("http-"))
            {
                return "Chime HTTP";
            }

            if (filename.Contains("alerts-queue"))
            {
                return "Queue Alerting";
            }

            if (filename.Contains("alertSummary-queue"))
            {
                return "Queue Alert Summary";
            }

            return "Other";
        }
    }
}
