using System;
using System.IO;
using System.Reflection;
using System.Text;
using log4net;

namespace Chime.Settings
{
    /// <summary>
    /// A TextWriter that sends what is written to it to log4net, one log message (level Info, logger "Console")
    /// per line; used as Console.Out and Console.Error. Writes made while log4net is writing (an appender that
    /// writes to the console) and writes before log4net is configured go to the process's standard output.
    /// </summary>
    public class Log4NetTextWriter : TextWriter
    {
        private static readonly ILog Log = LogManager.GetLogger("Console");
        private static readonly TextWriter StandardOutput = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true };

        [ThreadStatic]
        private static bool _logging;

        private readonly StringBuilder _line = new StringBuilder();

        public override Encoding Encoding => Encoding.UTF8;

        public override void Write(char value)
        {
            if (_logging)
            {
                StandardOutput.Write(value);
                return;
            }

            if (value == '\n')
            {
                Flush();
            }
            else if (value != '\r')
            {
                _line.Append(value);
            }
        }

        public override void Write(string value)
        {
            if (value == null)
            {
                return;
            }

            if (_logging)
            {
                StandardOutput.Write(value);
                return;
            }

            foreach (var c in value)
            {
                Write(c);
            }
        }

        public override void WriteLine(string value)
        {
            Write(value);
            Write('\n');
        }

        /// <summary>
        /// Logs the line written so far, if any.
        /// </summary>
        public override void Flush()
        {
            if (_line.Length == 0)
            {
                return;
            }

            var text = _line.ToString();
            _line.Clear();
            if (!LogManager.GetRepository().Configured)
            {
                StandardOutput.WriteLine(text);
                return;
            }

            _logging = true;
            try
            {
                Log.Info(text);
            }
            finally
            {
                _logging = false;
            }
        }
    }
}
