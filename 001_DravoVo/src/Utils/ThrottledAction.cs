/*
 * Delays actions only during one window that opens at construction. While the timer runs, each
 * call overwrites the stored action, so only the last one runs when the timer first elapses. The
 * tick stops the timer, and later calls run immediately.
 */
using System;
using System.Timers;

namespace DravoVo.Utils
{
    public class ThrottledAction : IDisposable
    {
        private readonly Timer _throttleTimer;
        private readonly object _throttleLock;
        private Action _delayedHandler;

        public ThrottledAction(TimeSpan delay)
        {
            _throttleLock = new object();
            lock (_throttleLock)
            {
                _throttleTimer = new Timer(delay.TotalMilliseconds);
                _throttleTimer.Elapsed += Timer_Tick;
                _throttleTimer.Start();
            }
        }

        public void Invoke(Action action)
        {
            lock (_throttleLock)
            {
                if (_throttleTimer.Enabled)
                {
                    _delayedHandler = action;
                    return;
                }
                action.Invoke();
            }
        }

        private void Timer_Tick(object sender, EventArgs args)
        {
            lock (_throttleLock)
            {
                _throttleTimer.Stop();
                var handler = _delayedHandler;
                if (handler != null)
                {
                    // The handler runs inside the lock, and the Elapsed callback takes that lock
                    // on a timer thread, so a concurrent Invoke waits until the handler returns.
                    handler.Invoke();
                }
            }
        }

        public void Dispose()
        {
            _throttleTimer?.Dispose();
            _delayedHandler = null;
        }
    }
}
