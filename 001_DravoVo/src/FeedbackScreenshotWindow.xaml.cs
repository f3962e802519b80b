/*
 * Shows a full-screen flash that confirms a screenshot was taken, then closes itself. When the
 * native window is created, it is stretched over the rectangle from ApplicationManager and marked
 * as a tool window. On load it plays a camera sound, fades ShotBorder out and closes when the fade
 * ends. "AppWindowOpened" on load and "AppWindowClosed" on unload bracket its lifetime for
 * Messenger listeners.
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
    /// FeedbackScreenshotWindow.xaml 的交互逻辑
    /// </summary>
    public partial class FeedbackScreenshotWindow : Window
    {
        public FeedbackScreenshotWindow()
        {
            InitializeComponent();

            this.Loaded += Window_Loaded;
            Title = string.Format("{0} - {1}", App.Current.OwnerCustomizations.AppName, LanguageDictionary.Default.GetValue("FeedbackScreenshotTitle"));
            this.Unloaded += Window_Unloaded;
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);

            // The handle only exists from OnSourceInitialized on, so the native resizing and style
            // change happen here rather than in the constructor.
            IntPtr handle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            int top, left, height, width;

            System.Drawing.Rectangle rt = ApplicationManager.Default.ScreenBounds;

            width = 0;
            top = rt.Top; left = rt.Left;
            height = rt.Height; width = rt.Width;
            // Forces the normal state so the explicit rectangle set below is the one the window
            // takes.
            WindowState = WindowState.Normal;

            // Moves and sizes the window without activating it or changing its z-order, so the 0
            // passed as insert-after is ignored.
            uint flag = (uint)(SystemUtils.SetWindowPosFlags.SWP_NOACTIVATE | SystemUtils.SetWindowPosFlags.SWP_NOZORDER | SystemUtils.SetWindowPosFlags.SWP_NOOWNERZORDER);
            SystemUtils.SetWindowPos(handle, 0, left, top, width, height, flag);            
            // The existing extended style is read and ORed with the tool-window bit so no other
            // style bits are lost; a tool window stays off the taskbar and Alt+Tab.
            uint windowAttibutes = SystemUtils.GetWindowLong(handle, SystemUtils.GWL_EXSTYLE);
            SystemUtils.SetWindowLong(handle, SystemUtils.GWL_EXSTYLE, windowAttibutes | SystemUtils.Base.WS_EX_TOOLWINDOW);
        }

        private void Window_Loaded(object sender, EventArgs e)
        {
            PlayShotAudio();

            Messenger.Default.Notify("AppWindowOpened", this);

            // Closing is chained to the fade's completion, so the window disappears once
            // ShotBorder becomes fully transparent.
            this.ShotBorder.AlphaTo(0, 0.5, AnimationTransitions.SineEaseOut, 0.1).OnComplete(async (sx, ex) => {
                this.TryClose();
            });
        }
        private void Window_Unloaded(object sender, EventArgs e)
        {
            Messenger.Default.Notify("AppWindowClosed", this);
        }

        private void PlayShotAudio()
        {
                ControlUtils.PlayShotAudio(AppDomain.CurrentDomain.BaseDirectory + "\\camera.wav");
        }
    }
}
