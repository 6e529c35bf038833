using System;
using System.Reflection;
using System.Threading.Tasks;
using Chime.Enums;
using DataLayer.DTOs;
using DataLayer.DTOs.Report;
using log4net;
using QueueBot.Interfaces;

namespace QueueBot.Core
{
    /// <summary>
    /// Keeps a queue offline outside its weekly opening hours (local time of the server):
    /// re-evaluates the queue's availability whenever the schedule opens or closes.
    /// </summary>
    public class QueueScheduler : IQueueScheduler, IDisposable
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private static readonly TimeSpan CheckInterval = TimeSpan.FromSeconds(30);

        private readonly IIMQueue _queue;
        private readonly ScheduleRecord _schedule;
        private System.Threading.Timer _timer;
        private bool _wasOffline;

        public QueueScheduler(IIMQueue queue, ScheduleRecord schedule)
        {
            _queue = queue ?? throw new ArgumentNullException(nameof(queue));
            _schedule = schedule;
        }

        public bool Running => _timer != null;

        public bool IsScheduled => _schedule != null && _schedule.ScheduleMode != ScheduleType.NoSchedule;

        public bool ShouldBeOffline()
        {
            if (!IsScheduled)
            {
                return false;
            }

            var today = _schedule.ScheduleFor(DateTimeOffset.Now);
            if (today == null)
            {
                return true;
            }

            var now = DateTime.Now.TimeOfDay;
            var open = today.Start.TimeOfDay;
            var close = today.End.TimeOfDay;
            return close > open ? now < open || now >= close : now < open && now >= close;
        }

        public Task Start()
        {
            _wasOffline = ShouldBeOffline();
            _queue.UpdateQueueAvailability();
            _timer = new System.Threading.Timer(Check, null, CheckInterval, CheckInterval);
            return Task.CompletedTask;
        }

        public void Stop()
        {
            _timer?.Dispose();
            _timer = null;
        }

        public void Dispose()
        {
            Stop();
        }

        public DateTimeInterval GetScheduleForDay(DayOfWeek day)
        {
            return _schedule?.ScheduleForDay(day);
        }

        private void Check(object state)
        {
            try
            {
                var offline = ShouldBeOffline();
                if (offline != _wasOffline)
                {
                    _wasOffline = offline;
                    Log.Info($"Queue {_queue.QueueName} is now {(offline ? "outside" : "within")} its opening hours");
                    _queue.UpdateQueueAvailability();
                }
            }
            catch (Exception ex)
            {
                Log.Error($"Queue {_queue.QueueName}: Exception in {nameof(Check)}", ex);
            }
        }
    }
}
