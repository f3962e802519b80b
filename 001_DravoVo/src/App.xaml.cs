/*
 * Startup helpers of the application class detect which interactive-board hardware and vendor
 * software are present. Registry reads under the 32-bit view of HKLM decide whether the ink
 * application is installed and whether the board driver's transducer and preferred-colour options
 * are on. These driver reads happen only while the board service process is running. Separately,
 * connected touch devices are enumerated, and a vendor and product match sets TouchDeviceType, may
 * switch ApplicationManager.Default to pens-only drawing, and marks a board as connected. The
 * registry checks catch their exceptions and fall back to false, logging through this.Log() when a
 * logger is available.
 */
using CefSharp;
using Microsoft.Win32;
using DravoVo.TouchUtils;
using DravoVo.Utils;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Runtime.CompilerServices;
using System.Net.Http;
using Microsoft.Identity.Client;
using Newtonsoft.Json.Linq;
using System.IO;
using System.Net.Http.Headers;
using Microsoft.AspNet.SignalR.Client;
using System.Web;
using System.Windows.Interop;

namespace DravoVo
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application, INotifyPropertyChanged
    {
        #region Private Methods

        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool IsSMARTInkInstalled()
        {
            // The result starts as false, so a missing key, a missing value or any exception all
            // report the application as not installed.
            var result = false;
            RegistryKey key, localKey;
            string subkey = string.Empty, val = string.Empty, installPath = string.Empty, fileName = "SMARTInk.exe";

            // The 32-bit registry view is requested explicitly, so the same subkey path is used
            // whether this process runs as 32-bit or 64-bit.
            localKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
            subkey = @"Software\SMART Technologies\SMART Ink\Install Information";
            val = "Install Path";
            try
            {
                // OpenSubKey returns null when the subkey is absent, and that case goes straight
                // to the log line with result still false.
                key = (RegistryKey)localKey.OpenSubKey(subkey);
                if (key != null)
                {
                    installPath = (string)key.GetValue(val);
                    // A missing value comes back as null and leaves result false; a value of
                    // another type makes the cast throw, which the catch also turns into false.
                    if (installPath != null)
                    {
                        // The application counts as installed only if the executable exists in the
                        // recorded folder, not merely because the registry names a path.
                        if (File.Exists(Path.Combine(installPath, fileName)))
                        {
                            result = true;
                        }
                        else
                        {
                            result = false;
                        }
                    }
                    key.Close();
                }
            }
            catch
            {
                result = false;
            }
            this.Log()?.Trace(string.Format("SmartInk is {0}", result ? "INSTALLED" : "NOT Installed"));
            return result;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool CheckSMARTServiceInDriverMode()
        {
            bool IsSiletModeActive = false;
            // The driver checks run only when at least one process with this name exists;
            // otherwise the method returns false and SmartPrefColourEnabled keeps its previous
            // value.
            if (Process.GetProcessesByName("SMARTBoardService").FirstOrDefault() != null)
            {
                this.Log()?.Trace("SMARTBoardService.exe is running");
                // The flag is the inverse of the transducer setting. For example, if the service
                // is running but the transducer key is missing, Try_Check_SMART_Transducer returns
                // false and this method returns true.
                IsSiletModeActive = !Try_Check_SMART_Transducer();
                // This is a side effect: the preferred-colour setting is stored on the property
                // instead of being returned.
                SmartPrefColourEnabled = Try_Check_SMART_PrefColour();
            }
            return IsSiletModeActive;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool Try_Check_SMART_Transducer()
        {
            bool IsTransducerActive = false;

            // This uses the same 32-bit HKLM view as the ink check, but reads the driver's
            // install-information subkey.
            var localKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
            var subkey = @"Software\SMART Technologies\SMART Board Drivers\Install Information";
            var keyVal = "VTPC_TransducerEnabled";
            try
            {
                var key = (RegistryKey)localKey.OpenSubKey(subkey);
                if (key != null)
                {
                    this.Log()?.Trace("key for VTPC_TransducerEnabled found");

                    // The raw registry object goes through Converter.ToBoolean. Any exception from
                    // opening, reading or converting is logged and treated as false.
                    IsTransducerActive = Converter.ToBoolean(key.GetValue(keyVal));
                    key.Close();
                    this.Log()?.Trace(string.Format("VTPC_TransducerEnabled is {0}", IsTransducerActive));
                }
            }
            catch (Exception ex)
            {
                this.Log()?.Error(ex);

                IsTransducerActive = false;
            }

            return IsTransducerActive;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool Try_Check_SMART_PrefColour()
        {
            bool IsPrefColourActive = false;
            // FIND A BASE KEY
            var localKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
            var subkey = @"Software\SMART Technologies\SMART Board Drivers\Install Information";
            // This value sits next to the transducer flag under the same subkey and has the same
            // fallbacks: a missing key or any exception gives false.
            var keyVal = "VTPC_PrefColourEnabled";

            try
            {
                var key = (RegistryKey)localKey.OpenSubKey(subkey);
                if (key != null)
                {
                    this.Log()?.Trace("key for VTPC_PrefColourEnabled  found");
                    IsPrefColourActive = Converter.ToBoolean(key.GetValue(keyVal));
                    key.Close();
                    this.Log()?.Trace(string.Format("VTPC_PrefColourEnabled is {0}", IsPrefColourActive));
                }
            }
            catch (Exception ex)
            {
                this.Log()?.Error(ex);

                IsPrefColourActive = false;
            }

            return IsPrefColourActive;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void GetTouchDeviceType(bool resetDrawingType = true)
        {
            this.Log()?.Trace("GetTouchDeviceType START");

            TouchDeviceUtils.DeviceInfo deviceInfo;
            // Devices are scanned in enumeration order until the first recognised product. Entries
            // that do not match earlier in the order only add log lines.
            var devices = TouchDeviceUtils.EnumerateDevices();
            var foundSmart = false;

            using (var deviceEnum = devices.Values.GetEnumerator())
            {
                while (deviceEnum.MoveNext())
                {
                    deviceInfo = deviceEnum.Current;

                    // Vendor and product ids are compared as strings, so only an exact text match
                    // counts.
                    if (deviceInfo.vendorId == "2956")
                    {
                        this.Log()?.Trace(string.Format(" *** SMART VENDOR-ID found ({0}) ***", deviceInfo.vendorId));

                        var pId = deviceInfo.productId;

                        // Several product ids map to the same TouchDeviceType. For example, "157"
                        // and "159" both give Smart7000, while GetSmartDeviceName still tells them
                        // apart for logging.
                        switch (pId)
                        {
                            case "45067":
                                TouchDeviceType = TouchDeviceType.Smart7000;
                                foundSmart = true;
                                break;
                            case "157":
                                TouchDeviceType = TouchDeviceType.Smart7000;
                                foundSmart = true;
                                break;
                            case "109":
                                TouchDeviceType = TouchDeviceType.SmartMX;
                                foundSmart = true;
                                break;
                            case "20482":
                                TouchDeviceType = TouchDeviceType.SmartMX;
                                foundSmart = true;
                                break;
                            case "159":
                                TouchDeviceType = TouchDeviceType.Smart7000;
                                foundSmart = true;
                                break;
                            case "158":
                                TouchDeviceType = TouchDeviceType.Smart7000;
                                foundSmart = true;
                                break;
                            case "107":
                                TouchDeviceType = TouchDeviceType.SmartMX;
                                foundSmart = true;
                                break;
                            case "20480":
                                TouchDeviceType = TouchDeviceType.SmartMX;
                                foundSmart = true;
                                break;
                            case "146":
                                TouchDeviceType = TouchDeviceType.Smart6000;
                                foundSmart = true;
                                break;
                            case "20481":
                                TouchDeviceType = TouchDeviceType.Smart7000;
                                foundSmart = true;
                                break;
                            case "160":
                                TouchDeviceType = TouchDeviceType.Smart6000;
                                foundSmart = true;
                                break;
                            // This id matches but sets nothing and is not logged as unknown, so
                            // foundSmart stays false and the scan moves on to the next device.
                            case "3002":
                                break;

                            default:
                                this.Log()?.Trace(string.Format(" ---> Unknown SMART Device found (pID: {0})", deviceInfo.productId));
                                break;
                        }

                        // foundSmart becomes true only in cases that also assign TouchDeviceType.
                        // The break therefore stops at the first recognised device, so a later
                        // device cannot overwrite the type.
                        if (foundSmart)
                        {
                            this.Log()?.Trace(string.Format(" ---> {0} found (pID: {1})", GetSmartDeviceName(deviceInfo.productId), deviceInfo.productId));
                            // When resetDrawingType is false, the current drawing type is kept,
                            // but the device type and the connected flag are still updated.
                            if (resetDrawingType)
                            {
                                ApplicationManager.Default.DrawingType = Utils.DrawingType.OnlyPens;
                            }
                            ApplicationManager.Default.SetSmartDeviceConnected(true);
                            break;
                        }
                    }
                }
            }
            // If nothing matched, TouchDeviceType and the connected state are left as they were
            // rather than reset.
            this.Log()?.Trace("GetTouchDeviceType END");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private string GetSmartDeviceName(string pId)
        {
            // Any id not listed returns an empty string, so the trace message above would show a
            // blank name. The cases here mirror the ids that set foundSmart.
            string retVal = string.Empty;
            switch (pId)
            {
                case "45067": retVal = "Smart Podium 624"; break;
                case "157": retVal = "Smart 7000"; break;
                case "109": retVal = "Smart 8084"; break;
                case "20482": retVal = "Smart MXv2"; break;
                case "159": retVal = "Smart 7000v2"; break;
                case "158": retVal = "Smart 7000"; break;
                case "107": retVal = "Smart 8070"; break;
                case "20480": retVal = "Smart MX"; break;
                case "146": retVal = "Smart 6000"; break;
                case "20481": retVal = "Smart 7000R"; break;
                case "160": retVal = "Smart 6000S"; break;
            }
            return retVal;
        }

        #endregion Private Methods
    }
}
