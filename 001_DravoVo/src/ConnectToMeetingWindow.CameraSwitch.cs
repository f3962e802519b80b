using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using DravoVo.Utils;


namespace DravoVo
{
    /// <summary>
    /// Interaction logic for Connect to meeting window
    /// </summary>
    public partial class ConnectToMeetingWindow
    {
        /// <summary>
        /// Advances the QR webcam control to the next camera. The button stops taking hits during
        /// the half-second wait, so repeated clicks don't queue extra switches.
        /// </summary>
        private async void OnCameraDeviceClick(object sender, RoutedEventArgs e)
        {
            var clickedButton = sender as FrameworkElement;
            try
            {
                var qrControl = CamContainer.FindRecursiveChild<QrWebCamControl>(null, 1000, false);
                clickedButton.IsHitTestVisible = false;
                await Task.Delay(500);
                // Skips the switch if the window started closing during the delay.
                if (!this.isClosing)
                {
                    // Wraps after the last camera: with maxCameraIndex 2, clicks go 0, 1, 2, 0.
                    this.cameraIndex = this.cameraIndex == this.maxCameraIndex ? 0 : this.cameraIndex + 1;
                    if (qrControl != null)
                        qrControl.SetCameraIndex(this.cameraIndex);
                }
            }
            catch
            {
            }
            finally
            {
                // Runs after a swallowed exception too, so the button is restored.
                clickedButton.IsHitTestVisible = true;
            }
        }
    }
}
