using System.Windows;
using DravoVo.Utils;

namespace DravoVo
{
    /// <summary>
    /// Interaction logic for AutoCloseMeetingWindow.xaml
    /// </summary>
    public partial class AutoCloseMeetingWindow : BaseWindow
    {
        public AutoCloseMeetingWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Stays null until a caller assigns it.
        /// </summary>
        public bool? Result { get; set; } = null;

        protected override void OnLoaded()
        {
            base.OnLoaded();

            // Set position to the bottom right corner of the screen
            var screenBounds = ApplicationManager.Default.ScreenBounds;
            var width = screenBounds.Width;
            var height = screenBounds.Height;

            // Aligns the window's bottom-right corner with the screen-bounds size. For example, a
            // height of 1080 and an ActualHeight of 200 give Top = 880.
            Top = height - ActualHeight;
            Left = width - ActualWidth;
        }

        protected override void OnSizeChanged(SizeChangedEventArgs e)
        {
            base.OnSizeChanged(e);
            // Skips size changes made before loading, when OnLoaded has not yet placed the window.
            if (IsLoaded)
            {
                // Moves the window by the size change so the bottom-right corner stays fixed. For
                // example, growing from 200 to 260 high moves Top up by 60.
                Top = Top - (e.NewSize.Height - e.PreviousSize.Height);
                Left = Left - (e.NewSize.Width - e.PreviousSize.Width);
            }
        }
    }
}
