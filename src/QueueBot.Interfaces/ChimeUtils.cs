namespace QueueBot.Interfaces
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;

    public static class SemaphoreSlimExtensions
    {
        /// <summary>
        /// Use with "using": disposing the result releases the semaphore once. If the wait is
        /// cancelled, WaitAsync throws and nothing is acquired or returned.
        /// </summary>
        public static async Task<IDisposable> UseWaitAsync(this SemaphoreSlim semaphore, CancellationToken cancelToken = default)
        {
            await semaphore.WaitAsync(cancelToken).ConfigureAwait(false);
            return new ReleaseWrapper(semaphore);
        }

        /// <summary>
        /// Library subclass which implements an <see cref="IDisposable"/> to release a semaphore object when
        /// disposed. This allows us to reliably release the semaphore when exiting a method that awaited one.
        /// </summary>
        private class ReleaseWrapper : IDisposable
        {
            // Semaphore object to release
            private readonly SemaphoreSlim _semaphore;
            // Whether we've already disposed the object
            private bool _isDisposed;

            public ReleaseWrapper(SemaphoreSlim semaphore)
            { 
                _semaphore = semaphore;
            }
            public void Dispose()
            {
                // A second Dispose must not release again, or the semaphore would gain an extra
                // count.
                if (_isDisposed)
                {
                    return;
                }
                _semaphore.Release();
                _isDisposed = true;
            }
        }
    }
    /// <summary>
    /// We use a class instead of a <see cref="System.Diagnostics.Stopwatch"/> because we need to be able to restart it based on
    /// the session RNA timeout value
    /// </summary>
    public class SessionTimer
    {
        private readonly int _sessionId;
        private TimeSpan? _elapsed = null;
        private readonly Func<DateTime> _startTime;
        private readonly double _minSeconds;
        private readonly Action<int, TimeSpan> _onStop;

        /// <summary>
        /// Constructor for SessionTimer object
        /// </summary>
        /// <param name="sessionId">A unique Identifier for the session</param>
        /// <param name="startTime">A function that returns when the timer started</param>
        /// <param name="onStop">An optional function that receives the session identifier and
        /// the amount of time that elapsed from the time the timer was started to when it was
        /// stopped</param>
        /// <param name="minSeconds">The minimum amount of time the timer must have run in
        /// order that the onStop function is called</param>
        public SessionTimer(int sessionId, Func<DateTime> startTime, Action<int, TimeSpan> onStop = null, double minSeconds = 0)
        {
            // Zero is rejected, so a timer can only be created once a session ID exists.
            if (sessionId == 0)
                throw new ArgumentOutOfRangeException(nameof(sessionId), "SessionID cannot be 0");
            _sessionId = sessionId;
            _startTime = startTime;
            _onStop = onStop;
            _minSeconds = minSeconds;
        }

        /// <summary>
        /// Report the elapsed time for the timer, from when it was created until now
        /// </summary>
        /// <returns>The elapsed <see cref="TimeSpan"/> for the timer</returns>
        /// <remarks>If the timer has already stopped, returns the elapsed time for when it was stopped</remarks>
        public TimeSpan Elapsed()
        {
            if (_elapsed.HasValue)
                return _elapsed.Value;
            // The start time is read on every call, so changing what the delegate returns restarts
            // the measurement. It must return UTC to match UtcNow.
            return DateTime.UtcNow - _startTime();
        }

        /// <summary>
        /// Stop the timer and record the elapsed <see cref="TimeSpan"/>. Can be called multiple times, in which
        /// case <see cref="Elapsed"/> will return the same value.
        /// </summary>
        public void Stop()
        {
            // After the first Stop, Elapsed returns the frozen value. Repeated Stop calls keep
            // that value but invoke onStop again each time.
            _elapsed = Elapsed();

            // The comparison is strictly greater: with minSeconds 5, a 5-second session does not
            // trigger onStop, but a 5.1-second one does.
            if (_elapsed.Value.TotalSeconds > _minSeconds)
                _onStop?.Invoke(_sessionId, _elapsed.Value);
        }
    }
}
