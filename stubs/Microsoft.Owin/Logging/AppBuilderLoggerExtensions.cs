// Stand-in for the Katana (Microsoft.Owin) packages (not served here): only the members Chime calls.
using System;
using System.Diagnostics;
using Owin;

namespace Microsoft.Owin.Logging
{
    public static class AppBuilderLoggerExtensions
    {
        internal const string LoggerFactoryKey = "server.LoggerFactory";

        public static void SetLoggerFactory(this IAppBuilder app, ILoggerFactory loggerFactory)
        {
            app.Properties[LoggerFactoryKey] = loggerFactory;
        }

        internal static void Write(this IAppBuilder app, string name, TraceEventType type, string message, Exception exception = null)
        {
            if (app.Properties.TryGetValue(LoggerFactoryKey, out var factory) && factory is ILoggerFactory f)
            {
                f.Create(name).WriteCore(type, 0, message, exception, (state, ex) => ex == null ? state.ToString() : state + "\r\n" + ex);
            }
            else
            {
                Trace.WriteLine(name + ": " + message + (exception == null ? string.Empty : "\r\n" + exception));
            }
        }
    }
}
