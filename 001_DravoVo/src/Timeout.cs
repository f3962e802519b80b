using System;
using System.Windows.Threading;

namespace DravoVo
{
    /// <summary>
    /// A one-shot timer on the dispatcher of the thread that created it: Start (again) waits
    /// Duration, then raises Complete once; Stop cancels the wait.
    /// </summary>
    public class Timeout
    {
        private readonly DispatcherTimer timer = new DispatcherTimer();

        public Timeout()
        {
            timer.Tick += (s, e) =>
            {
                timer.Stop();
                Complete?.Invoke(this);
            };
        }

        public Timeout(double milliseconds) : this()
        {
            Duration = TimeSpan.FromMilliseconds(milliseconds);
        }

        public event Action<Timeout> Complete;

        public TimeSpan Duration
        {
            get => timer.Interval;
            set => timer.Interval = value;
        }

        public void Start()
        {
            timer.Stop();
            timer.Start();
        }

        public void Stop() => timer.Stop();
    }
}
