/*
 * Zeros ChatsToday on every expert in the pool on a timer. It fires first after dueTime, or at the
 * next UTC midnight when none is given, and then every 24 hours until Dispose stops the timer.
 */
using System;
using System.Reflection;
using System.Text;
using System.Threading;
using log4net;

namespace QueueBot.Core
{
    public class ChatsPerDayResetter : IDisposable
    {
        public ChatsPerDayResetter(ExpertPool pool, TimeSpan? dueTime = null)
        {
            _pool = pool;
            // For example, at 18:30 UTC the first reset comes 5h30m later, at midnight.
            var resetTime = dueTime ?? DateTime.UtcNow.Date.AddDays(1) - DateTime.UtcNow;
            _timer = new Timer(ResetChats, null, resetTime, TimeSpan.FromHours(24));
        }
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private readonly ExpertPool _pool;
        private Timer _timer;

        private void ResetChats(object state)
        {
            var log = new StringBuilder("Resetting ChatsToday for agents\n");
            foreach (var expert in _pool)
            {
                // Each expert's count is logged before it is cleared.
                log.Append($"\t{expert.Uri} {expert.ChatsToday} => 0\n");
                expert.ChatsToday = 0;
            }
            Log.Info(log.ToString());
        }

        public void Dispose()
        {
            _timer?.Dispose();
            _timer = null;
        }
    }
}
