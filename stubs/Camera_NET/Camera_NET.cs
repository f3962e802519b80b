// Stand-in for Camera_NET (not served): the webcam library that 001_DravoVo's QrWebCamControl reads QR codes through.
// A camera is a device and isn't rebuilt: the device list is always empty, so no camera is ever opened and no frame
// is ever captured. Only the members QrWebCamControl and its XAML use are here.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices.ComTypes;

namespace Camera_NET
{
    /// <summary>A capture device: its name and its moniker.</summary>
    public class DsDevice
    {
        public string Name { get; set; }
        public IMoniker Mon { get; set; }
    }

    /// <summary>The video capture devices of this machine.</summary>
    public class CameraChoice : IDisposable
    {
        public List<DsDevice> Devices { get; } = new List<DsDevice>();

        /// <summary>Lists the devices again: none is found here.</summary>
        public void UpdateDeviceList() => Devices.Clear();

        public void Dispose() => Devices.Clear();
    }

    /// <summary>A frame size of a device.</summary>
    public class Resolution
    {
        public Resolution(int width, int height)
        {
            Width = width;
            Height = height;
        }

        public int Width { get; }
        public int Height { get; }
    }

    public class ResolutionList : List<Resolution> { }

    public static class Camera
    {
        /// <summary>The frame sizes a device offers: none, as no device is opened.</summary>
        public static ResolutionList GetResolutionList(IMoniker moniker) => new ResolutionList();
    }

    /// <summary>The camera's view: opens a device at a resolution and takes snapshots of its frames.</summary>
    public class CameraControl
    {
        public bool CameraCreated { get; private set; }
        public Resolution Resolution { get; private set; } = new Resolution(0, 0);

        /// <summary>Opens the device: there is no device here, so no camera is created.</summary>
        public void SetCamera(IMoniker moniker, Resolution resolution)
        {
            if (moniker == null || resolution == null)
                throw new ArgumentNullException(moniker == null ? nameof(moniker) : nameof(resolution));
            throw new NotSupportedException("No video capture device is available.");
        }

        /// <summary>The last frame: none without a camera.</summary>
        public Bitmap SnapshotOutputImage() => null;

        public void CloseCamera() => CameraCreated = false;
    }
}

namespace Camera_NET.Public
{
    /// <summary>The WPF host of a CameraControl.</summary>
    public class CameraControlWpf : System.Windows.Controls.UserControl
    {
        public CameraControl CameraControl { get; } = new CameraControl();
        public Resolution Resolution => CameraControl.Resolution;
    }
}
