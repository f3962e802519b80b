/*
 * Plays a looping series of tutorial screencasts, video0 to video7, from a screencasts folder in
 * the app's base directory, picked by the VideoIndex dependency property. A change to VideoIndex
 * reloads the media source and disables the matching picker button. The end of each video advances
 * the index. The source is set only while the control is visible, the index is non-negative and
 * the whiteboard is inactive; otherwise it is cleared. Loaded and Unloaded attach and detach the
 * app-level PropertyChanged handler.
 */
using DravoVo.Utils;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace DravoVo
{
    public partial class TutorialControl : UserControl
    {
        #region Dependency Properies
        public int VideoIndex { get { return (int)GetValue(VideoIndexProperty); } set { SetValue(VideoIndexProperty, value); } }
        /// <summary>
        /// Defaults to 0, so the first screencast plays on load; the static callback forwards to
        /// the instance method.
        /// </summary>
        public static readonly DependencyProperty VideoIndexProperty = DependencyProperty.Register("VideoIndex", typeof(int), typeof(TutorialControl), new PropertyMetadata(0, OnVideoIndexChanged));
        private static void OnVideoIndexChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e) => (sender as TutorialControl).OnVideoIndexChanged();
        private void OnVideoIndexChanged()
        {
            UpdateVideoSource();
            // Disables the button whose Tag matches the current index, so the video already
            // playing can't be picked again; More's Tag, the site, reads as -1 and stays enabled.
            this.FindRecursiveChilds<ButtonEx>(maxRecursion: 1000).ForEach(item => item.IsHitTestVisible = !(item.Tag.ToInteger(-1) == VideoIndex));
        }
        #endregion Dependency Properies

        #region Constructor
        public TutorialControl()
        {
            InitializeComponent();
            this.Loaded += Control_Loaded;
            this.Unloaded += Control_Unloaded;
            this.IsVisibleChanged += Control_IsVisibleChanged;
        }
        #endregion Constructor

        #region Events

        private void MediaElement_MediaEnded(object sender, RoutedEventArgs e)
        {
            // Wraps after the last file: when video7 ends, next is 8, which fails the check, so
            // the index resets to 0.
            var next = VideoIndex + 1;
            if (next <= 7) VideoIndex = next;
            else VideoIndex = default;
        }

        /// <summary>
        /// The clicked button's Tag supplies the index, and setting VideoIndex runs
        /// OnVideoIndexChanged.
        /// </summary>
        private void ButtonEx_Click(object sender, RoutedEventArgs e) => VideoIndex = (sender as ButtonEx).Tag.ToInteger();
        private void Control_Loaded(object sender, RoutedEventArgs e)
        {
            // Attached here and removed on Unloaded, so the handler runs only while the control is
            // loaded; keep the two balanced.
            App.Current.PropertyChanged += Application_PropertyChanged;
            UpdateVideoSource();
        }
        private void Control_Unloaded(object sender, RoutedEventArgs e)
        {
            App.Current.PropertyChanged -= Application_PropertyChanged;
            mediaElement.Source = default;
        }
        /// <summary>
        /// Becoming visible waits 700 ms before loading; hiding clears the source at once.
        /// </summary>
        private void Control_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e) => UpdateVideoSource(delay: (bool)e.NewValue ? 700 : 0);
        #endregion Events

        #region Methods
        private void Application_PropertyChanged(object s, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(App.IsWhiteboardActive))
            {
                  UpdateVideoSource();
            }
        }

        private async void UpdateVideoSource(double delay = 0)
        {
            // After the delay the conditions below are checked again, so a hide during the wait
            // leaves the source cleared.
            if (delay > 0) await Task.Delay(TimeSpan.FromMilliseconds(delay));

            if (this.IsVisible && VideoIndex >= 0 && !App.Current.IsWhiteboardActive)
            {
                // For example, VideoIndex 3 gives BaseDirectory combined with
                // screencasts/video3.mp4.
                mediaElement.Source = new Uri(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "screencasts/video" + VideoIndex.ToString() + ".mp4"));
            }
            else
            {
                mediaElement.Source = default;
            }
        }
        
        private async void ButtonLinkEx_Click(object sender, RoutedEventArgs e)
        {
            var item = e.OriginalSource as Button;
            try
            {
                // The button stays disabled through the launch and the 300 ms wait to block repeat
                // clicks. The finally block re-enables it even when Process.Start throws, and the
                // empty catch swallows that error.
                item.IsHitTestVisible = false;
                var url = Utils.Converter.ToString(item.Tag, null);
                App.Current.IsWhiteboardActive = false;
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { WindowStyle = System.Diagnostics.ProcessWindowStyle.Maximized });
                await Task.Delay(300);
            }
            catch { }
            finally { item.IsHitTestVisible = true; }
        }
        #endregion 
    }
}
