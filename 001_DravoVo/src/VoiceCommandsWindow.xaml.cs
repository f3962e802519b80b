/*
 * Draggable window titled from the owner's app name and the localized "VoiceCommandTitle" string.
 * Loading registers mouse-pointer events and caps the height to its screen. Minimizing or the
 * close button closes it.
 */
using DravoVo.Utils;
using System;
using System.Windows;

namespace DravoVo
{
    /// <summary>
    /// Interaction logic for VoiceCommandsWindow.xaml
    /// </summary>
    public partial class VoiceCommandsWindow : BaseWindow
    {
        public VoiceCommandsWindow() : base(false)
        {
            InitializeComponent();
            Title = string.Format("{0} - {1}", (Application.Current as App).OwnerCustomizations.AppName, LanguageDictionary.Default.GetValue("VoiceCommandTitle"));
            this.MakeDragging();
        }

        protected override void OnLoaded()
        {
            base.OnLoaded();
            TouchUtils.MousePointerDevice.RegisterEvents(this);

            // Adjust the MaxHeight to the screen the window is on
            var screen = System.Windows.Forms.Screen.FromHandle(Handle);
            // With a 1080-high screen and FactorDPI 1, MaxHeight is 1080 - 200 = 880; any result
            // under 600 falls to the 400 floor.
            MaxHeight = Math.Max(400, screen.Bounds.Height * FactorDPI - 200);
        }

        protected override void OnWindowStateChanged(EventArgs e)
        {
            // Minimizing counts as a request to close.
            if (WindowState == WindowState.Minimized) this.TryClose();
        }

        private async void ButtonClose_Click(object sender, RoutedEventArgs e)
        {
            var form = this;
            // Hit testing stays off during the 250 ms wait, so further clicks are ignored, and
            // isClosing prevents a second TryClose if closing began meanwhile.
            form.IsHitTestVisible = false;
            await System.Threading.Tasks.Task.Delay(250);
            if (!form.isClosing)
            {
                form.TryClose();
            }
        }
    }
}
