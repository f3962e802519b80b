/*
 * Shows a short, click-through feedback message near the top centre of the screen that fades out
 * and closes itself. When the native window is created, its extended style gains the transparent
 * and tool-window bits. On load, the window is centred horizontally within ApplicationManager's
 * screen bounds, placed 20 units down and given a fade whose completion closes it.
 * "AppWindowOpened" on load and "AppWindowClosed" on unload let Messenger listeners track it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using DravoVo.Utils;
using Artefact.Animation;
using System.Windows.Interop;

namespace DravoVo
{
    /// <summary>
    /// FeedbackTextWindow.xaml 的交互逻辑
    /// </summary>
    public partial class FeedbackTextWindow : Window
    {
        /// <summary>
        /// Win32 extended style bit that lets mouse input pass through to the windows underneath.
        /// </summary>
        private const uint WS_EX_TRANSPARENT = 0x20;

        public FeedbackTextWindow()
        {            
            InitializeComponent();

            this.Loaded += Window_Loaded;
            Title = string.Format("{0} - {1}", App.Current.OwnerCustomizations.AppName, LanguageDictionary.Default.GetValue("FeedbackTextTitle"));
            this.Unloaded += Window_Unloaded;
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);

            IntPtr handle = new System.Windows.Interop.WindowInteropHelper(this).Handle;

            // Changing window properties.
            uint windowAttibutes = SystemUtils.GetWindowLong(handle, SystemUtils.GWL_EXSTYLE);
            // ORing into the current extended style keeps every existing bit and adds
            // click-through and tool-window behaviour.
            SystemUtils.SetWindowLong(handle, SystemUtils.GWL_EXSTYLE,
                windowAttibutes | WS_EX_TRANSPARENT | SystemUtils.Base.WS_EX_TOOLWINDOW);

        }

        private void Window_Loaded(object sender, EventArgs e)
        {
            IntPtr handle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            System.Drawing.Rectangle rt = ApplicationManager.Default.ScreenBounds;

            double dpiFactor = this.GetDpiFactor();

            // The fade is scheduled with a 3 delay, leaving the text readable first, and closes
            // the window on completion.
            this.AlphaTo(0, 0.5, AnimationTransitions.SineEaseOut, 3).OnComplete((sx,ex)=>this.TryClose());

            // Positioning happens in Loaded because ActualWidth is only known after layout; with
            // Left 0, Width 1920, factor 1 and ActualWidth 400, x is 760, leaving 760 on each
            // side.
            double x = rt.Left + (rt.Width * dpiFactor - this.ActualWidth) / 2;
            // SWP_NOSIZE makes the 0,0 width and height below be ignored, so only the position
            // changes.
            uint flag = (uint)(SystemUtils.SetWindowPosFlags.SWP_NOACTIVATE | SystemUtils.SetWindowPosFlags.SWP_NOZORDER | SystemUtils.SetWindowPosFlags.SWP_NOOWNERZORDER | SystemUtils.SetWindowPosFlags.SWP_NOSIZE);
            // Both x and the 20-unit top margin are divided by the DPI factor before being passed
            // as native coordinates.
            SystemUtils.SetWindowPos(handle, 0, (int)(x / dpiFactor), (int)(20 / dpiFactor),0,0, flag);

            Messenger.Default.Notify("AppWindowOpened", this);
        }

        private void Window_Unloaded(object sender, EventArgs e)
        {
            Messenger.Default.Notify("AppWindowClosed", this);
        }
    }
}
