/*
 * Measures a tick rate: Start reads the performance-counter frequency and a starting count, and
 * each Tick counts one call. Once more than one frequency's worth of counts has passed since the
 * window began, Tick publishes the call count as FPS and opens a new window. Start must run before
 * Tick so freq and last hold real values.
 */
using System.Runtime.CompilerServices;

namespace DravoVo.Utils
{
    public class PerformanceCounter
    {
        #region Members
        long freq;
        long last;
        int tickCounter = 0;
        private int _FPS;
        private System.DateTime _LastTick;
        #endregion

        #region Properties
        public int FPS
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return _FPS;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                _FPS = value;
            }
        }

        public System.DateTime LastTick
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return _LastTick;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            private set
            {
                _LastTick = value;
            }
        }
        #endregion

        #region Methods
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Start()
        {
            LastTick = System.DateTime.Now;
            tickCounter = 0;
            FPS = 0;
            SystemUtils.QueryPerformanceFrequency(ref freq);
            SystemUtils.QueryPerformanceCounter(ref last);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Tick()
        {
            long count = 0;
            SystemUtils.QueryPerformanceCounter(ref count);
            tickCounter++;
            LastTick = System.DateTime.Now;
            // freq is counts per second, so a window closes just past one second of counter time;
            // for example, 60 Tick calls in that window, including the one that closes it, give
            // FPS 60.
            if (count - last > freq)
            {
                last = count;
                FPS = tickCounter;
                tickCounter = 0;
            }
        }
        #endregion

        #region Constructors
        [MethodImpl(MethodImplOptions.NoInlining)]
        public PerformanceCounter()
        {
        }
        #endregion
    }
}
