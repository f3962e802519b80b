/*
 * A MediaElement subclass that drives playback by hand and exposes read-only IsPlaying,
 * SliderPosition and SliderMax dependency properties, plus commands for seeking, play/pause and
 * mute, for a slider and buttons to bind to. When media opens it stores the duration in
 * milliseconds as the slider maximum, rewinds, stops and starts a 250 ms dispatcher timer. Each
 * tick then copies the playback state and position into those properties. Playback is started on
 * Loaded when a Source is set and restarts from zero on MediaEnded. Unloading detaches the media
 * handlers, stops the timer and releases the source.
 */
namespace DravoVo
{
    using System;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Data;
    using System.Windows.Media;
    using System.Windows.Threading;

    using DravoVo.Utils;

    public class VideoControl : MediaElement
    {
        /// <summary>
        /// Replaced by StartTimer on each media open and null until the first one, so the handlers
        /// check for null before stopping it.
        /// </summary>
        private DispatcherTimer timerVideoTimer = null;

        /// <summary>
        /// The private setters below write through these keys, while bindings read the public
        /// DependencyProperty fields.
        /// </summary>
        public static readonly DependencyPropertyKey IsPlayingPropertyKey = DependencyProperty.RegisterReadOnly("IsPlaying", typeof(bool), typeof(VideoControl), new PropertyMetadata(false));

        public static readonly DependencyProperty IsPlayingProperty = VideoControl.IsPlayingPropertyKey.DependencyProperty;

        /// <summary>
        /// Both slider values are in milliseconds, the same unit as Position.TotalMilliseconds.
        /// </summary>
        public static readonly DependencyPropertyKey SliderPositionPropertyKey = DependencyProperty.RegisterReadOnly("SliderPosition", typeof(double), typeof(VideoControl), new PropertyMetadata(0d));

        public static readonly DependencyProperty SliderPositionProperty = VideoControl.SliderPositionPropertyKey.DependencyProperty;

        public static readonly DependencyPropertyKey SliderMaxPropertyKey = DependencyProperty.RegisterReadOnly("SliderMax", typeof(double), typeof(VideoControl), new PropertyMetadata(0d));

        public static readonly DependencyProperty SliderMaxProperty = VideoControl.SliderMaxPropertyKey.DependencyProperty;

        public bool IsPlaying
        {
            get { return (bool)this.GetValue(VideoControl.IsPlayingProperty); }
            private set { this.SetValue(VideoControl.IsPlayingPropertyKey, value); }
        }

        public double SliderPosition
        {
            get { return (double)this.GetValue(VideoControl.SliderPositionProperty); }
            private set { this.SetValue(VideoControl.SliderPositionPropertyKey, value); }
        }

        public double SliderMax
        {
            get { return (double)this.GetValue(VideoControl.SliderMaxProperty); }
            private set { this.SetValue(VideoControl.SliderMaxPropertyKey, value); }
        }


        public VideoControl()
        {
            this.Volume = 100;
            // Manual behavior is needed for the Play, Pause, Stop and Close calls in this class to
            // control playback.
            this.LoadedBehavior = MediaState.Manual;
            this.UnloadedBehavior = MediaState.Manual;
            // Scrubbing makes the shown frame follow Position changes made while paused, as
            // happens when seeking from the slider.
            this.ScrubbingEnabled = true;
            this.Loaded += Control_Load;
            this.Unloaded += Control_Unloaded;
            this.MediaOpened += Control_MediaOpened;
            this.MediaFailed += Control_MediaFailed;
            this.MediaEnded += Control_MediaEnded;

            // Low quality scaling and aliased edges make rendering cheaper at the cost of image
            // quality.
            RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.LowQuality);
            RenderOptions.SetEdgeMode(this, System.Windows.Media.EdgeMode.Aliased);
        }

        private void Control_Load(object sender, RoutedEventArgs e)
        {
            this.UpdateLayout();

            if (this.Source != null)
                this.Play();
        }

        private void Control_Unloaded(object sender, RoutedEventArgs e)
        {
            this.MediaOpened -= Control_MediaOpened;
            this.MediaFailed -= Control_MediaFailed;
            this.MediaEnded -= Control_MediaEnded;

            var timer = this.timerVideoTimer;
            if (timer != null)
            {
                timer.Stop();
            }

            // Stop and Close run only when a source exists; clearing Source and Clock afterwards
            // leaves no media held by the element.
            if (this.Source != null)
            {
                this.Stop();
                this.Close();
            }
            this.Source = null;
            this.Clock = null;

            System.GC.Collect();
        }

        private void Control_MediaOpened(object sender, RoutedEventArgs e)
        {
            // A 2 min 30 s clip gives 150000; media without a known duration gives 0, and
            // Timer_Tick then raises the maximum as the position grows.
            this.SliderMax = (this.NaturalDuration.HasTimeSpan) ? this.NaturalDuration.TimeSpan.TotalMilliseconds : 0;
            this.SliderPosition = 0;
            // The new source waits stopped at zero until a play command, while the timer begins
            // polling.
            this.Position = TimeSpan.Zero;
            this.Stop();
            this.StartTimer();
        }

        private void Control_MediaFailed(object sender, RoutedEventArgs e)
        {
            // A failure before any media opened finds no timer, hence the null check.
            if (this.timerVideoTimer != null)
            {
                this.timerVideoTimer.Stop();
            }
        }

        private void Control_MediaEnded(object sender, RoutedEventArgs e)
        {
            // Rewinding then playing makes the media loop without end.
            this.Position = TimeSpan.Zero;
            this.Play();
        }

        private void StartTimer()
        {
            // The old timer is stopped first so that only one timer keeps ticking after a reopen.
            if (this.timerVideoTimer != null)
                this.timerVideoTimer.Stop();

            // DataBind priority puts the ticks at the dispatcher level used for data binding.
            this.timerVideoTimer = new DispatcherTimer(DispatcherPriority.DataBind);
            this.timerVideoTimer.Interval = TimeSpan.FromMilliseconds(250);
            this.timerVideoTimer.Tick += Timer_Tick;

            this.timerVideoTimer.Start();
        }

        private void Timer_Tick(object sender, EventArgs e)
        {
            // Reading the real state each tick corrects the flag that OnTogglePlay flips, within
            // one 250 ms interval.
            this.IsPlaying = this.GetMediaState() == MediaState.Play;
            var time = this.Position;
            this.SliderPosition = time.TotalMilliseconds;
            // The maximum only grows, so the position never exceeds it, e.g. when the duration was
            // 0.
            if (this.SliderPosition > this.SliderMax)
            {
                this.SliderMax = this.SliderPosition;
            }
        }


        private RelayCommand _UpdatePositionCommand;
        public RelayCommand UpdatePositionCommand
        {
            get
            {
                if (this._UpdatePositionCommand == null)
                    this._UpdatePositionCommand = new RelayCommand(OnUpdatePosition);

                return this._UpdatePositionCommand;
            }
        }

        /// <summary>
        /// Accepts a Slider, a TimeSpan, or a double in milliseconds; any other argument does
        /// nothing.
        /// </summary>
        private async void OnUpdatePosition(object obj)
        {
            var control = this;

            var slider = obj as Slider;
            if (slider != null)
            {
                // With the binding cleared, timer ticks cannot move the thumb while the seek
                // applies; after 600 ms a new OneWay binding to SliderPosition replaces whatever
                // binding the slider had.
                BindingOperations.ClearBinding(slider, Slider.ValueProperty);
                control.Position = TimeSpan.FromMilliseconds(slider.Value);
                control.SliderPosition = control.Position.TotalMilliseconds;
                await Task.Delay(600);
                BindingOperations.SetBinding(slider, Slider.ValueProperty, new Binding("SliderPosition") { Source = control, Mode = BindingMode.OneWay });
            }
            else if (obj is TimeSpan)
            {
                var timeSpan = (TimeSpan)obj;
                control.Position = timeSpan;
            }
            else if (obj is double)
            {
                var milliseconds = (double)obj;
                control.Position = TimeSpan.FromMilliseconds(milliseconds);
            }
        }

        #region PlayCommand
        private RelayCommand _TogglePlayCommand;
        public RelayCommand TogglePlayCommand
        {
            get
            {
                if (this._TogglePlayCommand == null)
                    this._TogglePlayCommand = new RelayCommand(OnTogglePlay);

                return this._TogglePlayCommand;
            }
        }

        /// <summary>
        /// The flag is flipped right away so bound controls update before the next timer tick
        /// confirms the state.
        /// </summary>
        private void OnTogglePlay(object obj)
        {
            if (this.IsPlaying)
            {
                this.Pause();
            }
            else
            {
                this.Play();
            }

            this.IsPlaying = !this.IsPlaying;


        }

        #endregion

        private RelayCommand _ToggleMuteCommand;
        public RelayCommand ToggleMuteCommand
        {
            get
            {
                if (this._ToggleMuteCommand == null)
                    this._ToggleMuteCommand = new RelayCommand(OnToggleMute);

                return this._ToggleMuteCommand;
            }
        }

        private void OnToggleMute(object obj)
        {
            this.IsMuted = !this.IsMuted;
        }
    }
}
