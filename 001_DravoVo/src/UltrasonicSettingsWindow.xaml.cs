/*
 * Code-behind for a settings window derived from BaseWindow. Beyond loading its XAML, it only
 * handles a close button.
 */
using System;
using System.Windows;

namespace DravoVo
{
    public partial class UltrasonicSettingsWindow : BaseWindow
    {
        public UltrasonicSettingsWindow()
        {
            InitializeComponent();
        }

        protected override void OnUnloaded()
        {
            base.OnUnloaded();
        }

        /// <summary>
        /// Close the window
        /// </summary>
        /// <param name="sender">Sender object</param>
        /// <param name="e">Events arguments</param>
        private async void ButtonClose_Click(object sender, RoutedEventArgs e)
        {
            if (!isClosing)
            {
                // Blocks further clicks during the 250 ms delay before TryClose. The isClosing
                // check skips all of this once a close is already under way.
                IsHitTestVisible = false;
                await System.Threading.Tasks.Task.Delay(250);
                DravoVo.Utils.ControlExtensions.TryClose(this);
            }
        }
    }
}
