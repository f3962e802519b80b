/*
 * Discovers an electronic pen over Bluetooth LE, pairs it, and then relays its pen, button,
 * battery and connection reports as ILMarker events. FindDevice runs a device watcher and blocks
 * for up to ten seconds on an AutoResetEvent until a suitable device is chosen. It returns that
 * device's ID only once the device is paired. The ID is then passed to Connect, which builds a new
 * eBeamSDKLib and wires its events. Both FindDevice and Dispose cancel actionCTS, so a pending
 * search is released by a newer search or by disposal.
 */
using eBeam;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Ink;
using System.Threading;
using Windows.Devices.Enumeration;
using Windows.Foundation;
using System.Runtime.InteropServices.WindowsRuntime;

namespace DravoVo.Utils
{
    public class PenBle : ILMarker
    {
        public event EventHandler<ILButtonType> ButtonEvent;
        public event EventHandler Disconnected;
        public event EventHandler<ILMarkerData> DataChanged;
        public event EventHandler<System.Tuple<string, LogType>> LogMessage;

        public ILSensorType SensorType
        {
            get
            {
                // Before Connect has run, sdkLib is null, so the switch sees null and falls to the
                // default, PEN_BLE; only model code 6 yields MARKER_BLE.
                switch (sdkLib?.GetModelCode())
                {
                    case 6:
                        return ILSensorType.MARKER_BLE;
                    default:
                        return ILSensorType.PEN_BLE;
                }
            }
        }

        /// <summary>
        /// Shared between FindDevice and Dispose; cancelling it signals the waiting search so it
        /// returns null without pairing.
        /// </summary>
        private CancellationTokenSource actionCTS = null;
        private string modelName = null;
        private eBeamSDKLib sdkLib = null;

        public string FindDevice(string defaultDeviceId)
        {
            AutoResetEvent initAre = null;
            DeviceInformation device = null;
            string defaultDeviceId_inner = null;
            Dictionary<string, DeviceInformation> findedDevices = null;

            string selector = "(System.Devices.Aep.ProtocolId:=\"{bb7bb05e-5972-42b5-94fc-76eaa7084d49}\")";

            string[] requestedProperties = new[] {
                "System.Devices.Aep.DeviceAddress",
                "System.Devices.Aep.IsConnected",
                "System.Devices.Aep.Bluetooth.Le.IsConnectable",
            };

            defaultDeviceId_inner = defaultDeviceId;

            // Cancelling the previous source releases any FindDevice call still waiting, which
            // then returns null.
            actionCTS?.TryCancel();
            actionCTS?.Dispose();
            actionCTS = new CancellationTokenSource();

            DeviceWatcher watcher = DeviceInformation.CreateWatcher(
            selector,
            requestedProperties,
            DeviceInformationKind.AssociationEndpoint);

            // Holds matching devices that were neither connected nor connectable, so the Updated
            // handler can pick them up if they become usable later.
            findedDevices = new Dictionary<string, DeviceInformation>();

            TypedEventHandler<DeviceWatcher, DeviceInformation> addedHandler = delegate (DeviceWatcher s, DeviceInformation deviceInfo)
            {
                // Once a device is chosen, later arrivals are ignored, so the first qualifying one
                // wins; only the requested default can still take its place.
                if (device != null && deviceInfo.Id != defaultDeviceId_inner)
                {
                    return;
                }

                if (!deviceInfo.Name.StartsWith("eBP") && !deviceInfo.Name.StartsWith("eSP") && !deviceInfo.Name.StartsWith("eSM"))
                {
                    return;
                }

                bool isConnected = Convert.ToBoolean(deviceInfo.Properties["System.Devices.Aep.IsConnected"]);
                bool isConnectable = Convert.ToBoolean(deviceInfo.Properties["System.Devices.Aep.Bluetooth.Le.IsConnectable"]);
                if (!(isConnected || isConnectable))
                {
                    findedDevices.AddOrUpdate(deviceInfo.Id, deviceInfo);
                    return;
                }

                device = deviceInfo;
                // The first connectable device is kept even when its ID differs from the requested
                // default, until the default arrives; only a match, or no default, ends the wait early.
                if (device.Id == defaultDeviceId_inner || string.IsNullOrEmpty(defaultDeviceId_inner))
                {
                    initAre.Set();
                }
            };
            TypedEventHandler<DeviceWatcher, DeviceInformationUpdate> updatedHandler = delegate (DeviceWatcher s, DeviceInformationUpdate deviceInfoUpdate)
            {
                // Only devices first seen as unusable are handled here, because any other ID is
                // absent from findedDevices and returns at the next check.
                if (device != null && deviceInfoUpdate.Id != defaultDeviceId_inner)
                {
                    return;
                }
                if (!findedDevices.TryGetValue(deviceInfoUpdate.Id, out DeviceInformation value))
                {
                    return;
                }
                value.Update(deviceInfoUpdate);
                bool isConnected = Convert.ToBoolean(value.Properties["System.Devices.Aep.IsConnected"]);
                bool isConnectable = Convert.ToBoolean(value.Properties["System.Devices.Aep.Bluetooth.Le.IsConnectable"]);
                if (!(isConnected || isConnectable))
                {
                    return;
                }

                device = value;
                if (device.Id == defaultDeviceId_inner || string.IsNullOrEmpty(defaultDeviceId_inner))
                {
                    initAre.Set();
                }
            };
            // Ending the initial enumeration also releases the wait, so a connectable non-default
            // device kept earlier is returned rather than waiting out the timeout. For example,
            // with default "A", if "B" arrives connectable and "A" never appears, "B" is the
            // result.
            TypedEventHandler<DeviceWatcher, object> enumerationCompletedHandler = delegate
            {
                initAre.Set();
            };
            TypedEventHandler<DeviceWatcher, object> stoppedHandler = delegate
            {
                initAre.Set();
            };

            // The handlers capture this variable, so it must be assigned before Start, when
            // callbacks can begin to fire.
            initAre = new AutoResetEvent(initialState: false);
            actionCTS.Token.Register(delegate
            {
                initAre.Set();
            });

            watcher.Added += addedHandler;
            watcher.Updated += updatedHandler;
            watcher.EnumerationCompleted += enumerationCompletedHandler;
            watcher.Stopped += stoppedHandler;
            watcher.Start();

            // The wait ends on whichever comes first: a chosen default (or any device when no
            // default is set), enumeration completed, watcher stopped, cancellation, or 10000 ms.
            initAre.WaitOne(10000);
            try
            {
                // Stop is only called while the watcher is still running, and any exception from
                // it is swallowed so the outcome depends only on device and cancellation.
                if (watcher.Status != DeviceWatcherStatus.Stopped && watcher.Status != DeviceWatcherStatus.Stopping)
                    watcher.Stop();
            }
            catch { }

            if (actionCTS.IsCancellationRequested)
            {
                return null;
            }
            if (device == null)
            {
                return null;
            }
            if (device.Pairing.IsPaired)
            {
                return device.Id;
            }

            // Pairing blocks on the same token, so Dispose or a new search can interrupt it; any
            // status other than Paired gives null.
            var dpr = device.Pairing.PairAsync().WaitResult(actionCTS.Token);
            if (dpr.Status == DevicePairingResultStatus.Paired)
            {
                return device.Id;
            }

            return null;
        }

        /// <summary>
        /// Connects to the pen found by FindDevice and passes its reports on as this marker's events.
        /// </summary>
        public void Connect(string deviceId)
        {
            // An empty ID, which FindDevice never returns on success, is rejected before any SDK
            // object is created.
            if (string.IsNullOrEmpty(deviceId))
            {
                throw new Exception("Device id not valid");
            }

            // The previous SDK instance is disposed so only one connection's events reach this
            // marker.
            sdkLib?.Dispose();
            sdkLib = new eBeamSDKLib();

            sdkLib.PenData += (s, e) =>
            {
                var rec = ((PenDataEvent)e).pen_rec;
                this.DataChanged?.Invoke(this, new ILMarkerData()
                {
                    X = rec.X,
                    Y = rec.Y,
                    P = rec.P,
                    PenStatus = rec.PenStatus,
                    PenTiming = rec.PenTiming
                });
            };
            // Every button report, whatever its content, is passed on as NewPage.
            sdkLib.PenButton += (s, e) => this.ButtonEvent?.Invoke(this, ILButtonType.NewPage);
            sdkLib.PenCondition += (s, e) =>
            {
                // A pen battery level below 20 raises a localized alert message; 20 or higher
                // raises nothing.
                if (((PenConditionEvent)e).conditionData.battery_pen < 20)
                {
                    this.LogMessage?.Invoke(this, new Tuple<string, LogType>(LanguageDictionary.Default.GetValue("LoggerMarkerLowBattery"), LogType.Alert));
                }
            };
            sdkLib.PenConnection += (s, e) =>
            {
                if (((PenConnectionEvent)e).status == eBeamConnectionStatus.PEN_DISCONNECT)
                {
                    this.Disconnected?.Invoke(this, EventArgs.Empty);
                }
            };

            // If the SDK connection fails, the new sdkLib stays assigned with its handlers
            // attached until the next Connect or Dispose.
            if (!sdkLib.Connect(deviceId))
            {
                throw new Exception("Device id not valid");
            }
        }

        public void Dispose()
        {
            // Cancelling first releases any search blocked in FindDevice before the token source
            // and the SDK instance are disposed.
            actionCTS?.TryCancel();
            actionCTS?.Dispose();
            sdkLib?.Dispose();
        }

        public PenBle()
        {

        }
    }
}
