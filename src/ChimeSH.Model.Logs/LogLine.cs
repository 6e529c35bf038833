using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Web;
using Chime.Utils;

namespace ChimeSH.Model.Logs
{
    /// <summary>One entry of a log file written with the layout "%date [%thread] %-5level %logger - %message%newline".</summary>
    public class LogLine
    {
        /// <summary>
        /// Groups: 1 timestamp, 2 thread, 3 level, 4 logger, 5 message. " +" absorbs the padding
        /// that %-5level adds, as in "INFO " and "WARN ".
        /// </summary>
        private static readonly Regex EntryPattern = new Regex(@"^(\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2},\d{3}) \[(.*?)\] (DEBUG|INFO|WARN|ERROR|FATAL) +(\S+) - (.*)$", RegexOptions.Compiled);

        public DateTime Date { get; private set; }

        public string Thread { get; private set; }

        public LogLevel Level { get; private set; }

        public string Logger { get; private set; }

        public string Message { get; private set; }

        /// <summary>Parses the lines of a log file; lines that do not start an entry (e.g. stack traces) belong to the message of the entry before.</summary>
        public static List<LogLine> ProcessLogLines(List<string> lines)
        {
            var entries = new List<LogLine>();
            foreach (var line in lines)
            {
                var match = EntryPattern.Match(line);
                if (match.Success)
                {
                    // The regex only checks digits, so ParseExact still throws on impossible
                    // values such as month 13. Enum.Parse ignores case, so "DEBUG" maps to
                    // LogLevel.Debug.
                    entries.Add(new LogLine
                    {
                        Date = DateTime.ParseExact(match.Groups[1].Value, "yyyy-MM-dd HH:mm:ss,fff", CultureInfo.InvariantCulture),
                        Thread = match.Groups[2].Value,
                        Level = (LogLevel)Enum.Parse(typeof(LogLevel), match.Groups[3].Value, true),
                        Logger = match.Groups[4].Value,
                        Message = match.Groups[5].Value
                    });
                }
                else if (entries.Count > 0)
                {
                    // Continuation lines are joined with "\n". Lines that come before the first
                    // matching entry have no entry to join and are dropped.
                    entries[entries.Count - 1].Message += "\n" + line;
                }
            }
            return entries;
        }

        /// <summary>Turns the message into HTML for the log page: encoded, line breaks kept.</summary>
        public void ToHtml()
        {
            // Encoding runs before the newline replacement so that the inserted <br/> is not
            // itself encoded. Calling this twice encodes the text twice.
            Message = HttpUtility.HtmlEncode(Message).Replace("\n", "<br/>");
        }
    }
}
