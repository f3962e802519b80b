/*
 * Handles the recorder window closing: it finishes the layer window initializer, stops the email
 * viewer's video, and then raises OnClose, so subscribers hear of the close last.
 */
using Gma.QrCodeNet.Encoding;
using Microsoft.AspNet.SignalR.Client;
using Newtonsoft.Json;
using DravoVo.Utils;
using System;
using System.Drawing;
using System.IO.Packaging;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using static DravoVo.Utils.PackageHelpers;
using Image = System.Windows.Controls.Image;
using InkCanvas = System.Windows.Controls.InkCanvas;
using Point = System.Windows.Point;
using Rectangle = System.Drawing.Rectangle;

namespace DravoVo
{
    /// <summary>
    /// Interaction logic for LayerWindow.xaml
    /// </summary>
    public partial class LayerWindow : BaseWindow
    {
        public delegate void CloseEventHandler(object sender, EventArgs e);
        public event CloseEventHandler OnClose;
        /// <summary>
        /// Stops the video before notifying subscribers; with no subscribers, the null-conditional
        /// invoke does nothing.
        /// </summary>
        protected virtual void OnCloseExtension(object sender, EventArgs e)
        {
            emailViewer.StopVideo();
            OnClose?.Invoke(sender, e);
        }

        /// <summary>
        /// Calls Finish before OnCloseExtension, so the initializer has finished by the time
        /// OnClose handlers run.
        /// </summary>
        private void RecorderWindow_Closed(object sender, EventArgs e)
        {
            LayerWindowInitializer.Finish();
            OnCloseExtension(sender, e);
        }

    }
}
