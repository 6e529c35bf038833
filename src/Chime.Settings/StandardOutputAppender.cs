using System;
using System.IO;
using System.Text;
using log4net.Appender;
using log4net.Core;

namespace Chime.Settings
{
    /// <summary>
    /// A log4net appender that writes to the process's standard output stream itself, not through Console.Out:
    /// Console.Out is a <see cref="Log4NetTextWriter"/> (console output goes to log4net), so log4net's
    /// ConsoleAppender would write every log message back into log4net. Used by log4net.config.
    /// </summary>
    public class StandardOutputAppender : AppenderSkeleton
    {
        /// <summary>
        /// Opened once and shared by every instance. UTF-8 without a byte order mark. AutoFlush
        /// makes each event appear at once.
        /// </summary>
        private static readonly TextWriter Output = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true };

        protected override bool RequiresLayout => true;

        protected override void Append(LoggingEvent loggingEvent)
        {
            // Events can arrive from several threads. The lock keeps one event's text from
            // interleaving with another's.
            lock (Output)
            {
                Output.Write(RenderLoggingEvent(loggingEvent));
            }
        }
    }
}
