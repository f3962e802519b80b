/*
 * Shows a live webcam preview and scans it for QR codes. On load, after a short delay, it lists
 * the capture devices and starts the first one. SetCameraIndex picks the lowest resolution at
 * least 300 pixels tall, sizes the surrounding container to match and starts a one-second timer.
 * Each tick snapshots a frame, decodes it and raises QrDecoded with the decoded text. Unloading
 * stops the timer and releases the device list and camera; any setup failure does the same and
 * also turns the webcam off in the application settings.
 */
using Camera_NET;
using DravoVo.Utils;
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Threading;
using ZXing;

namespace DravoVo
{
    public partial class QrWebCamControl
    {
        private bool isClosed;
        private BarcodeReader barcodeReader;
        private CameraChoice _CameraChoice;
        private DispatcherTimer bmpTimer;
        private DateTime lastCheck;
        public event EventHandler<string> QrDecoded;
        public event EventHandler<int> DevicesInitialized;

        public QrWebCamControl()
        {
            InitializeComponent();
            _CameraChoice = new CameraChoice();
            // The reader only looks for the QR_CODE format, so other barcode types in view are
            // never reported.
            barcodeReader = new BarcodeReader { Options = { PossibleFormats = new[] { BarcodeFormat.QR_CODE } } };
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Control_Unloaded(object sender, EventArgs e)
        {
            DisposeCamera();
            // Set after disposal so a Control_Loaded call still waiting on its delay sees the flag
            // and returns before touching the camera.
            isClosed = true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private async void Control_Loaded(object sender, EventArgs e)
        {
            isClosed = false;
            UpdateLayout();

            // Gives the layout a moment to settle before device setup; the isClosed check below
            // catches an unload that happens during this wait.
            await Task.Delay(300);

            if (isClosed)
            {
                return;
            }

            int devCount = 0;
            try
            {
                // A failure here is only logged; devCount stays 0, so the control shows the "no
                // camera" text.
                _CameraChoice.UpdateDeviceList();

                devCount = _CameraChoice.Devices.Count;
            }
            catch (Exception exc)
            {
                ServiceLocator.Default.Resolve<ILogger>()?.Error(exc);
            }

            if (devCount > 0)
            {
                foreach (var device in _CameraChoice.Devices)
                {
                    ServiceLocator.Default.Resolve<ILogger>()?.Trace($"VideoCapture device found: {device.Name}");
                }

                CamLoadingText.Text = string.Format("{0}...", ((LanguageDictionary)LanguageDictionary.Default).GetValue("GlobalLoading"));

                ServiceLocator.Default.Resolve<ILogger>()?.Trace(string.Format("--> Trying SetCameraIndexAsync of device {0}", _CameraChoice.Devices[0].Name));

                SetCameraIndex(0);

                DevicesInitialized?.Invoke(this, devCount);
            }
            else
            {
                CamLoadingText.Text = ((LanguageDictionary)LanguageDictionary.Default).GetValue("WebcamNoCam");
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetCameraIndex(int index)
        {
            try
            {
                // A null or empty device list fails this test and returns. With 2 devices, only
                // index 0 or 1 passes the bounds checks; anything else returns without stopping
                // the current timer.
                if (_CameraChoice.Devices?.Count > 0)
                {
                    if (index < 0)
                    {
                        return;
                    }

                    if (index > _CameraChoice.Devices.Count - 1)
                    {
                        return;
                    }
                }
                else
                {
                    return;
                }

                // Stops the previous camera's timer before it is replaced, so the old timer does
                // not keep taking snapshots.
                if (bmpTimer != null)
                {
                    bmpTimer.Stop();
                }

                var mon = _CameraChoice.Devices[index].Mon;

                var resolution = Camera.GetResolutionList(mon)
                            .OrderBy(r=>r.Height)
                            .FirstOrDefault(r => r.Height >= 300);

                // Keeps the aspect ratio at a fixed height of 206. For 640x480: 640*206/480 =
                // 131840/480, which integer division makes 274.
                int widthHeight = resolution.Width * 206 / resolution.Height;

                var container = cameraControl.FindRecursiveParentByName<System.Windows.Controls.Border>("CamContainer", 1000, false);
                container.Width = widthHeight;

                cameraControl.CameraControl.SetCamera(mon, resolution);

                bmpTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                // Exceptions from a snapshot or decode are swallowed, so one bad frame never stops
                // the timer.
                bmpTimer.Tick += (sx, ex) =>
                {
                    System.Drawing.Bitmap bmp = null;
                    try
                    {
                        var barcodeResult = cameraControl.CameraControl.CameraCreated &&
                            ((bmp = (System.Drawing.Bitmap)cameraControl.CameraControl.SnapshotOutputImage()) != null)
                                ? barcodeReader.Decode(bmp) : null;
                        if (barcodeResult != null && this.QrDecoded != null) {
                            this.QrDecoded(this, barcodeResult.Text);
                        }
                    }
                    catch (Exception)
                    {
                    }
                    finally
                    {
                        // Each snapshot bitmap is disposed after the tick, whether or not decoding
                        // succeeded.
                        if (bmp != null)
                            bmp.Dispose();
                        bmp = null;
                    }
                };
                bmpTimer.Start();
            }
            catch (Exception exc)
            {
                // Any setup failure releases the camera, logs the error and sets DisableWebCam.
                DisposeCamera();

                DravoVo.Utils.ServiceLocator.Default.Resolve<ILogger>()?.Error(exc);

                if (DravoVo.Utils.ServiceLocator.Default.Resolve<ILogger>() is { })
                    DravoVo.Utils.ServiceLocator.Default.Resolve<ILogger>().Trace(string.Format("Error Catched: disabling webcam in settings"));

                ((DravoVo.Utils.ApplicationManager)ApplicationManager.Default).DisableWebCam = true;

            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void DisposeCamera()
        {
            if (this.bmpTimer != null)
            {
                this.bmpTimer.Stop();
            }
            this.bmpTimer = null;

            this._CameraChoice?.Dispose();

            if (this.cameraControl.CameraControl is CameraControl camera)
            {
                camera.CloseCamera();
            }
        }
    }
}
