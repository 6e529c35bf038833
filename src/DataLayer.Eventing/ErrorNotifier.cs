using System;
using System.Reflection;
using log4net;

namespace DataLayer.Eventing
{
    /// <summary>
    /// Passes error notifications to the handler the process binds (e.g. the SMTP error mailer).
    /// </summary>
    public static class ErrorNotifier
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private static Action<string, string> _handler;

        public static void BindHandler(Action<string, string> handler)
        {
            _handler = handler;
        }

        public static void SendErrorNotification(string subject, string message)
        {
            Log.Error($"{subject}: {message}");
            _handler?.Invoke(subject, message);
        }
    }
}
