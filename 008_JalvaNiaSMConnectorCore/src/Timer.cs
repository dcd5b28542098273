using System;
using System.Threading;

namespace JalvaNia.SMConnector.Core
{
    /// <summary>
    /// This timer class is used to ensure that events still occur after a Suspend of the service.
    /// </summary>
    public class Timer : IDisposable
    {
        private System.Threading.Timer timer;

        /// <summary>
        /// Constructor used to set the callback of the timer.
        /// </summary>
        public Timer(TimerCallback callback)
        {
            timer = new System.Threading.Timer(callback, null, Timeout.Infinite, Timeout.Infinite);
        }

        /// <summary>
        /// Only writes a debug line; the wrapped timer is not released here, so Dispose must be
        /// called to free it.
        /// </summary>
        ~Timer()
        {
            LogWrapper.Instance.Log.LogDebugMessage("Destructor invoked");
        }

        /// <summary>
        /// Call this method on service start and after each timeout event.
        /// </summary>
        /// <param name="dueTime">The time to set the next tick, should be DateTime.UtcNow + offset</param>
        public void ScheduleNextTick(TimeSpan dueTime)
        {
            // A period of InfiniteTimeSpan makes the timer fire once; the callback must call this
            // again to keep ticking. The argument is a relative delay, not an absolute time.
            timer.Change(dueTime, System.Threading.Timeout.InfiniteTimeSpan);
        }

        public void Stop()
        {
            LogWrapper.Instance.Log.LogDebugMessage("Stop invoked");
            // Disarms the timer without disposing it, so ScheduleNextTick can restart it later.
            timer.Change(Timeout.Infinite, Timeout.Infinite);
        }

        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
            LogWrapper.Instance.Log.LogDebugMessage("Dispose invoked");
            // Clearing the field makes a second Dispose call a no-op, but calling Stop or
            // ScheduleNextTick after Dispose throws.
            if (disposing && timer != null)
            {
                timer.Dispose();
                timer = null;
            }
        }
    }
}
