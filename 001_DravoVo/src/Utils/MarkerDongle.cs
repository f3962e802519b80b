/*
 * Wraps a native pen library that reports through window messages posted to a hidden notifier
 * window. FindDevice builds that window on the UI dispatcher, hands its handle to the library,
 * starts a search and waits up to ten seconds for a first pen-condition message; it then checks
 * the connection and issues a fresh GUID as the device id. Connect accepts only that id and
 * subscribes the handler that turns incoming messages into the DataChanged, ButtonEvent,
 * Disconnected and LogMessage events. Dispose cancels any pending search and releases the notifier
 * on the dispatcher. FindDevice must therefore run before Connect.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Forms;

namespace DravoVo.Utils
{
    /// <summary>
    /// Handles the marker dongle communication.
    /// </summary>
    public class MarkerDongle : ILMarker
    {

        #region Messages to receive


        /// <summary>
        /// Codes the native library posts to the notifier window, all just above WM_USER (0x0400);
        /// they are matched in Notifier_DeviceNotify and in the handler FindDevice attaches.
        /// </summary>
        public const int WM_RETURNMESSAGE = 0x0401;
        public const int WM_GESTUREMESSAGE = 0x0402;
        public const int WM_PENCONDITION = 0x0403;
        public const int WM_DISCONNECTPEN = 0x040B;
        public const int WM_DI_NEWPAGE = 0x040D;
        public const int WM_DI_CHANGE_STATION = 0x040F;
        public const int WM_DISCONNECTUSB = 0x0410;
        public const int WM_LOST_PEN = 0x0414;

        /// <summary>
        /// Each bool return is marshalled as a 4-byte Win32 BOOL, the default for extern bool.
        /// </summary>
        [DllImport("PNFPenLib.dll", EntryPoint = "FindDevice")]
        private static extern bool InternalFindDevice();

        [DllImport("PNFPenLib.dll", EntryPoint = "PortSearch")]
        private static extern bool InternalPortSearch();

        [DllImport("PNFPenLib.dll", EntryPoint = "SetReciveHandle")]
        private static extern void InternalSetReciveHandle(IntPtr hWnd);

        [DllImport("PNFPenLib.dll", EntryPoint = "CheckConnect")]
        private static extern bool InternalCheckConnect();

        [DllImport("PNFPenLib.dll", EntryPoint = "OnDisconnect")]
        private static extern void InternalOnDisconnect(int terminate);
        #endregion


        /// <summary>
        /// PtrToStructure copies this struct field by field from the pointer in WParam using
        /// sequential layout, so field order and types must match the native record; only X, Y, P,
        /// PenStatus and PenTiming are forwarded.
        /// </summary>
        private struct MarkerData
        {
            public int X;
            public int Y;
            public short T;
            public int P;
            public float TX;
            public float TY;
            public int FUNC;
            public int ModelCode;
            public int PenStatus;
            public int PenTiming;
            public int bRight;
            public int Station_Position;
        }

        #region Events

        /// <summary>
        /// New buttons
        /// </summary>
        public event EventHandler<ILButtonType> ButtonEvent;

        /// <summary>
        /// A notifier of disconnected PEN
        /// </summary>
        public event EventHandler Disconnected;

        /// <summary>
        /// A notifier of data changed.
        /// </summary>
        public event EventHandler<ILMarkerData> DataChanged;

        /// <summary>
        /// A notifier of log.
        /// </summary>
        public event EventHandler<Tuple<string, LogType>> LogMessage;


        #endregion

        /// <summary>
        /// Gets the sesor type.
        /// </summary>
        public ILSensorType SensorType
        {
            get { return ILSensorType.MARKER_DONGLE; }
        }


        /// <summary>
        /// Connects to marker dongle.
        /// </summary>
        /// <param name="deviceId">Device ID</param>
        public void Connect(string deviceId)
        {
            // Only the id from the latest FindDevice is accepted; FindDevice clears
            // currentDeviceId at its start, so an id from an earlier or failed search throws here.
            if (string.IsNullOrEmpty(deviceId))
            {
                throw new Exception("Device id not valid");
            }
            else if (currentDeviceId != deviceId)
            {
                throw new Exception("Device id not valid");
            }

            // Register to receive message from the hardware.
            if (notifier == null)
            {
                // The notifier is null after Dispose, so Connect also fails once the marker is
                // disposed.
                throw new Exception("Device id not valid");
            }
            // Every call adds one more subscription to the current notifier's event.
            notifier.DeviceNotify += Notifier_DeviceNotify;
        }

        /// <summary>
        /// Disposes the marker. This must be called when application is closed.
        /// </summary>
        /// <remarks>
        /// At least the first call of DravoVo.Util.FindDevice() method should be called in the UI thread.
        /// </remarks>
        public void Dispose()
        {
            // Cancelling first fires the callback registered in FindDevice, which sets its wait
            // handle so a blocked search returns null.
            this.findCTS?.TryCancel();
            this.findCTS?.Dispose();

            if (notifier == null)
            {
                return;
            }

            (System.Windows.Application.Current.Dispatcher).Invoke(() =>
            {
                try
                {
                    notifier?.Dispose();
                }
                catch { }
                notifier = null;
            }
            );
        }

        /// <summary>
        /// Finds a dongle in the default location.
        /// </summary>
        /// <returns>Device ID of the dongle. If the dongle is not found, null is returned.</returns>
        /// <remarks>
        /// At least the first call should be called in the UI thread.
        /// </remarks>
        public string FindDevice(string defaultDeviceId)
        {
            // Prepare the cancellation token
            this.findCTS?.TryCancel();
            this.findCTS?.Dispose();
            // Each search gets its own token source; a search already running sees its token
            // cancelled and returns null.
            this.findCTS = new System.Threading.CancellationTokenSource();
            var ct = this.findCTS.Token;

            // Initialize the fields
            this.currentDeviceId = null;
            var stationAlive = false;
            var initAre = new System.Threading.AutoResetEvent(false);
            // Cancellation sets the event, so the ten-second wait below ends at once.
            ct.Register(() => initAre.Set());

            // Find the pen.
            (System.Windows.Application.Current.Dispatcher).Invoke(() =>
            {
                // Replacing the notifier drops every handler attached to the old one, including
                // any added by Connect.
                notifier?.Dispose();
                notifier = new DeviceNotifier();
            });

            // This handler stays attached for the notifier's lifetime but reacts only to
            // WM_PENCONDITION: LParam 1 raises Disconnected, LParam 3 is ignored, and any other
            // value is decoded once.
            this.notifier.DeviceNotify += (m) =>
            {
                if (m.Msg != WM_PENCONDITION)
                {
                    return;
                }

                if (m.LParam == (IntPtr)1)
                {
                    this.Disconnected?.Invoke(this, EventArgs.Empty);
                    return;
                }

                if (m.LParam == (IntPtr)3)
                {
                    return;
                }

                // stationAlive is captured by this closure, so the battery check and the wake-up
                // signal happen only for the first qualifying message.
                if (stationAlive)
                {
                    return;
                }

                var condition = (eBeam.PENConditionData)Marshal.PtrToStructure(m.WParam, typeof(eBeam.PENConditionData));
                // A battery_station of 19 logs an alert; 20 or more does not.
                if (condition.battery_station < 20)
                {
                    this.LogMessage?.Invoke(this, new Tuple<string, LogType>(LanguageDictionary.Default.GetValue("LoggerMarkerLowBattery"), LogType.Alert));
                }
                stationAlive = true;
                initAre.Set();
            };

            // The handle is registered before searching so messages produced by the search reach
            // this notifier.
            InternalSetReciveHandle(notifier.Handle);
            // When FindDevice reports false, PortSearch runs as a fallback unless the search was
            // cancelled; its result is not checked.
            if (!InternalFindDevice())
            {
                if (ct.IsCancellationRequested)
                {
                    return null;
                }
                InternalPortSearch();
            }

            // A timeout does not stop the search: after 10000 ms the code still goes on to
            // CheckConnect.
            initAre.WaitOne(10000);
            if (ct.IsCancellationRequested)
            {
                return null;
            }

            // Initialize the dongle.
            if (!InternalCheckConnect())
            {
                return null;
            }

            if (ct.IsCancellationRequested)
            {
                return null;
            }

            // Generate the device id.
            this.currentDeviceId = Guid.NewGuid().ToString("N");

            return this.currentDeviceId;
        }

        /// <summary>
        /// Handles messages only after Connect subscribes it; codes not listed below fall through
        /// without effect.
        /// </summary>
        private void Notifier_DeviceNotify(Message m)
        {
            var msg = new ILMarkerData();
            switch (m.Msg)
            {
                case MarkerDongle.WM_RETURNMESSAGE:
                    {
                        // WParam points at a native MarkerData record, which is copied into
                        // managed memory before its fields are mapped.
                        var data = (MarkerData)Marshal.PtrToStructure(m.WParam, typeof(MarkerData));
                        msg = new ILMarkerData()
                        {
                            X = data.X,
                            Y = data.Y,
                            P = data.P,
                            PenStatus = data.PenStatus,
                            PenTiming = data.PenTiming
                        };
                        this.DataChanged?.Invoke(this, msg);
                        break;
                    }
                case MarkerDongle.WM_DI_NEWPAGE:
                    this.ButtonEvent?.Invoke(this, ILButtonType.NewPage);
                    break;
                // Pen disconnect, lost pen and USB disconnect all raise the same Disconnected
                // event.
                case (MarkerDongle.WM_DISCONNECTPEN):
                case (MarkerDongle.WM_LOST_PEN):
                case MarkerDongle.WM_DISCONNECTUSB:
                    this.Disconnected?.Invoke(this, EventArgs.Empty);
                    break;
                // Pen condition is handled by the handler FindDevice attaches; gestures are
                // dropped.
                case (MarkerDongle.WM_PENCONDITION):
                case (MarkerDongle.WM_GESTUREMESSAGE):
                    break;
                case (MarkerDongle.WM_DI_CHANGE_STATION):
                    // A station change is reported only as a localized recalibration alert.
                    this.LogMessage?.Invoke(this, new Tuple<string, LogType>(LanguageDictionary.Default.GetValue("LoggerMarkerRecalibrate"), LogType.Alert));
                    break;
            }
        }

        /// <summary>
        /// Token source of the most recent FindDevice; Dispose cancels and disposes it.
        /// </summary>
        private System.Threading.CancellationTokenSource findCTS;
        /// <summary>
        /// Current device id.
        /// </summary>
        private string currentDeviceId;
        /// <summary>
        /// Hidden message window shared by FindDevice, Connect and Dispose; null before the first
        /// search and after Dispose.
        /// </summary>
        private DeviceNotifier notifier;
    }
}
