using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Artefact;
using Artefact.Animation;

namespace DravoVo
{
    public partial class RoundClock : UserControl
    {
        //The Event you can subscribe to
        public event EventHandler Tick;

        //The DependencyPropertyKey for the Clock property
        public static readonly DependencyPropertyKey ClockPropertyKey =
            DependencyProperty.RegisterReadOnly("Clock", typeof(DateTime), typeof(RoundClock),
                new PropertyMetadata(DateTime.Now, new PropertyChangedCallback(OnClockChanged)));

        //A more strongly typed version of the "Clock" property
        public DateTime Clock
        {
            get { return (DateTime)GetValue(ClockProperty); }
            private set { SetValue(ClockPropertyKey, value); }
        }

        //The DependencyProperty for the Clock property.
        public static readonly DependencyProperty ClockProperty = ClockPropertyKey.DependencyProperty;

        private static void OnClockChanged(object d, DependencyPropertyChangedEventArgs e)
        {
            var MyRoundClock = (RoundClock)d;
            MyRoundClock.SetTime((DateTime)e.NewValue);
        }

        //The TimeIn24Hour property.
        public static readonly DependencyProperty TimeIn24HourProperty = DependencyProperty.Register(
          "TimeIn24Hour", typeof(bool), typeof(RoundClock), new PropertyMetadata(true)
        );

        //A more strongly typed version of the TimeIn24Hour property.
        public bool TimeIn24Hour
        {
            get { return (bool)GetValue(TimeIn24HourProperty); }
            set { SetValue(TimeIn24HourProperty, value); }
        }

        //The timer will be used to update the clock.
        DispatcherTimer _timer;
        private DispatcherTimer Timer
        {
            get { return _timer; }
            set
            {
                // Unhooks the old timer so that a replaced timer can no longer move the hands.
                if (_timer != null)
                    _timer.Tick -= timer_Elapsed;

                _timer = value;

                if (_timer != null)
                    _timer.Tick += timer_Elapsed;
            }
        }


        /// <summary>
        /// RenderTransformOrigin 0,0.5 pivots each hand on its left end, so that end is moved to
        /// the horizontal centre of the grid.
        /// </summary>
        private void ClockCnt_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            var newSize = e.NewSize;
            // A zero height means a collapsed layout, and then the hands are left as they were.
            if (newSize.Height > 0)
            {
                RectangleSecond.NormalizeTransformGroup();
                RectangleMinute.NormalizeTransformGroup();
                RectangleHour.NormalizeTransformGroup();
                double left = newSize.Width / 2;
                RectangleSecond.OffsetTo(left, 0);
                RectangleMinute.OffsetTo(left, 0);
                RectangleHour.OffsetTo(left, 0);
                // Hand lengths are 90, 80 and 70 percent of half the width, so a width of 200
                // gives 90, 80 and 70.
                RectangleSecond.Width = left * 9 / 10;
                RectangleMinute.Width = left * 8 / 10;
                RectangleHour.Width = left * 7 / 10;
            }
        }

        //Create a new instance of a RoundClock
        public RoundClock()
        {
            InitializeComponent();
        }

        private void RoundClock_Loaded(object sender, RoutedEventArgs e)
        {
            //The Timer is being used to make the internal Clock property get the value for DateTime.Now, and then set the hands.
            if (Timer == null)
                Timer = new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromSeconds(1) };
            // Setting Clock runs SetTime through OnClockChanged only when the value differs from
            // the current one.
            Clock = DateTime.Now;
            if (IsVisible)
            {
                // Moves the hands at once instead of waiting up to a second for the first tick.
                SetTime(DateTime.Now);
                Timer.Start();
            }
            else
                Timer.Stop();
        }

        private void RoundClock_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // The timer is null before Loaded and after Unloaded, so visibility changes are
            // ignored then.
            if (Timer != null)
            {
                if ((bool)e.NewValue)
                {
                    SetTime(DateTime.Now);
                    Timer.Start();
                }
                else
                    Timer.Stop();
            }
        }

        private void RoundClock_Unloaded(object sender, RoutedEventArgs e)
        {
            if (Timer != null)
            {
                Timer.Stop();
                // Clearing the timer detaches its handler, and a later Loaded creates a fresh one.
                Timer = null;
            }
        }
        private void timer_Elapsed(object sender, EventArgs e)
        {
            Clock = DateTime.Now;

            //Otherwise we would get a null reference exception when attempting to invoke Tick
            if (Tick == null)
            {
                return;
            }

            Tick(this, e);
        }

        private void SetTime(DateTime dateTime)
        {
            // The hands are drawn pointing right, at 3 o'clock, so 90 is subtracted to start from
            // 12. Each hour is 30 degrees and each minute adds 0.5 to the hour hand, so 3:30 gives
            // 90 + 15 - 90 = 15 degrees. Hours after noon give angles above 360, which show the
            // same position.
            RectangleHour.RotateTo((dateTime.Hour * 30) + (dateTime.Minute * 0.5) - 90);
            RectangleMinute.RotateTo((dateTime.Minute * 6) - 90);
            RectangleSecond.RotateTo((dateTime.Second * 6) - 90);
        }
    }
}
