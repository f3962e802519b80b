// Stand-in for MediaCaptureWPF's CapturePreview (the package is not served): the image source that shows a
// MediaCapture's webcam preview in a WPF Image. A camera is a device and is not rebuilt: this source holds the
// capture it is given, starts no preview and stays empty (a D3DImage with no back buffer draws nothing).
using System;
using System.Threading.Tasks;
using System.Windows.Interop;
using Windows.Media.Capture;

namespace MediaCaptureWPF
{
    public class CapturePreview : D3DImage, IDisposable
    {
        private MediaCapture capture;

        public CapturePreview(MediaCapture capture)
        {
            this.capture = capture ?? throw new ArgumentNullException(nameof(capture));
        }

        /// <summary>Starts the preview: no frames are drawn here, so this completes at once.</summary>
        public Task StartAsync()
        {
            if (capture == null)
                throw new ObjectDisposedException(nameof(CapturePreview));
            return Task.CompletedTask;
        }

        /// <summary>Lets go of the capture; the capture itself is disposed by its owner.</summary>
        public void Dispose()
        {
            capture = null;
        }
    }
}
