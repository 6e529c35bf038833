/*
 * Adapts OWIN logging to log4net. Create returns a logger named after the OWIN component, and
 * WriteCore maps Critical, Error, Warning and Information to the matching log4net levels. Every
 * other TraceEventType, such as Verbose or Start, goes to Debug.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using log4net;
using Microsoft.Owin.Logging;

namespace ChimeSH.Startup
{
    /// <summary>Sends the OWIN components' log messages to log4net, under the component's name.</summary>
    public class Log4NetLoggerFactory : ILoggerFactory
    {
        /// <summary>
        /// Looks the logger up in the repository of the executing assembly, so it follows that
        /// assembly's log4net configuration.
        /// </summary>
        public ILogger Create(string name) => new Log4NetLogger(LogManager.GetLogger(Assembly.GetExecutingAssembly(), name));

        private class Log4NetLogger : ILogger
        {
            private readonly ILog _log;

            public Log4NetLogger(ILog log)
            {
                _log = log;
            }

            /// <summary>
            /// A call with null state writes nothing; the return value only reports whether the
            /// level is enabled.
            /// </summary>
            public bool WriteCore(TraceEventType eventType, int eventId, object state, Exception exception, Func<object, Exception, string> formatter)
            {
                switch (eventType)
                {
                    case TraceEventType.Critical:
                        // The exception is handed to log4net separately, so the formatter receives
                        // null and keeps it out of the message text.
                        if (state != null && _log.IsFatalEnabled) _log.Fatal(formatter(state, null), exception);
                        return _log.IsFatalEnabled;
                    case TraceEventType.Error:
                        if (state != null && _log.IsErrorEnabled) _log.Error(formatter(state, null), exception);
                        return _log.IsErrorEnabled;
                    case TraceEventType.Warning:
                        if (state != null && _log.IsWarnEnabled) _log.Warn(formatter(state, null), exception);
                        return _log.IsWarnEnabled;
                    case TraceEventType.Information:
                        if (state != null && _log.IsInfoEnabled) _log.Info(formatter(state, null), exception);
                        return _log.IsInfoEnabled;
                    default:
                        if (state != null && _log.IsDebugEnabled) _log.Debug(formatter(state, null), exception);
                        return _log.IsDebugEnabled;
                }
            }
        }
    }
}
