/*
 * A single process-wide bus. RegisterCallback stores one wrapper per callback, tagged with its
 * event type, and PostEvent adds events to a blocking collection. One background thread, started
 * with the instance, drains that collection. For each event it copies, under the lock on
 * _callbacks, every callback whose type the event is an instance of, base types and interfaces
 * included. It then runs them in registration order outside the lock, and logs and swallows their
 * exceptions. Because one thread handles all events, a slow callback delays every later event.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using Chime.Utils.ConsoleTables;
using log4net;

namespace DataLayer.Eventing
{
    /// <summary>
    /// In-process event bus: callbacks are registered per event type; posted events are handed to the callbacks
    /// whose type the event is, one event after the other, on a background thread (the poster does not wait).
    /// </summary>
    public class EventQueue
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private static readonly Lazy<EventQueue> Lazy = new Lazy<EventQueue>(() => new EventQueue());

        /// <summary>
        /// _callbacks and _callbackNames are parallel lists appended together under the same lock,
        /// so index i of one names entry i of the other in CallbacksTable.
        /// </summary>
        private readonly List<KeyValuePair<Type, Action<object>>> _callbacks = new List<KeyValuePair<Type, Action<object>>>();
        private readonly List<string> _callbackNames = new List<string>();
        private readonly BlockingCollection<object> _events = new BlockingCollection<object>();

        public static EventQueue Instance => Lazy.Value;

        private EventQueue()
        {
            // As a background thread it does not keep the process alive, so events still queued at
            // exit are not delivered.
            new Thread(Dispatch) { IsBackground = true, Name = nameof(EventQueue) }.Start();
        }

        public void RegisterCallback<T>(Action<T> callback)
        {
            if (callback == null) throw new ArgumentNullException(nameof(callback));
            lock (_callbacks)
            {
                _callbacks.Add(new KeyValuePair<Type, Action<object>>(typeof(T), e => callback((T)e)));
                _callbackNames.Add($"{callback.Method.DeclaringType?.Name}.{callback.Method.Name}");
            }
        }

        public void PostEvent(object e)
        {
            if (e == null) throw new ArgumentNullException(nameof(e));
            _events.Add(e);
        }

        /// <summary>
        /// The registered callbacks, one row each, for the log.
        /// </summary>
        public ConsoleTable CallbacksTable()
        {
            var table = new ConsoleTable("Event", "Callback");
            lock (_callbacks)
            {
                for (int i = 0; i < _callbacks.Count; i++)
                {
                    table.AddRow(_callbacks[i].Key.Name, _callbackNames[i]);
                }
            }
            return table;
        }

        private void Dispatch()
        {
            foreach (var e in _events.GetConsumingEnumerable())
            {
                List<Action<object>> callbacks;
                lock (_callbacks)
                {
                    // Matching uses IsInstanceOfType, so a callback registered for object receives
                    // every event. Copying the matches lets them run without holding the lock, so
                    // registering from other threads is not blocked meanwhile.
                    callbacks = _callbacks.Where(c => c.Key.IsInstanceOfType(e)).Select(c => c.Value).ToList();
                }
                foreach (var callback in callbacks)
                {
                    try
                    {
                        callback(e);
                    }
                    catch (Exception ex)
                    {
                        Log.Error($"Exception handling {e.GetType().Name}", ex);
                    }
                }
            }
        }
    }
}
