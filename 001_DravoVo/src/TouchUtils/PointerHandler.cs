/*
 * Turns Windows pointer messages and, for non-Standard device types, raw HID digitizer reports for
 * one WPF window into PointerDown, PointerMove and PointerUp events. The constructor gets the
 * window handle, sets up touch and pointer behaviour, registers raw input when needed and hooks
 * WindowProc into the window's message loop. WM_INPUT reports are parsed into SmartData, stored
 * per device handle and as the latest value. Pointer down and update messages build
 * PointerEventArgs from touch or pen info, attach that SmartData and track contact per pointer ID
 * in downRaised. WM_POINTERUP ends the contact and raises PointerUp; WM_CLOSE or Dispose removes
 * the registration.
 */
using DravoVo.Utils;

using System;
using System.Management;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using static System.Windows.Application;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DravoVo.TouchUtils
{
    /// <summary>
    /// Owns the hook on a single window handle; events fire from WindowProc on the thread that
    /// pumps that window's messages.
    /// </summary>
    class PointerHandler : IDisposable
    {
        #region Private Members
        /// <summary>
        /// Pointer IDs that have raised PointerDown and not yet PointerUp, each mapped to its
        /// latest in-contact args; whether Down or Move is raised depends only on whether the key
        /// is present.
        /// </summary>
        private readonly Dictionary<int, PointerEventArgs> downRaised;
        /// <summary>
        /// Latest SmartData, taken from the last parsed WM_INPUT report or from a device entry
        /// found for a pointer; it is attached to every outgoing args as RawData, so a pointer with
        /// no device entry inherits whatever came last.
        /// </summary>
        private object lastRawData = null;
        /// <summary>
        /// SmartData keyed by the raw input device handle as a string; filled on WM_INPUT, looked
        /// up on pointer messages through SourceDevice, and the entry is dropped when a pointer
        /// from that device goes up.
        /// </summary>
        private Dictionary<string, SmartData> deviceList;
        /// <summary>
        /// Window the hook is registered on; zero means nothing is registered, which makes Dispose
        /// do nothing.
        /// </summary>
        private IntPtr activeHandle = IntPtr.Zero;
        /// <summary>
        /// Only Standard skips raw input registration and WM_INPUT parsing; Smart6000 also forces a
        /// fixed pressure factor.
        /// </summary>
        private TouchDeviceType deviceType = TouchDeviceType.Standard;

        #endregion

        #region External Methods

        /// <summary>
        /// Tells whether a pointer ID is touch, pen, mouse or another kind; if the call fails the
        /// message is ignored.
        /// </summary>
        [DllImport("user32.dll")]
        static extern bool GetPointerType(uint pPointerID, out POINTER_INPUT_TYPE pPointerType);

        /// <summary>
        /// Fills touch data including contact rectangle, pressure and orientation; a false return
        /// skips the message.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]

        static extern bool GetPointerTouchInfo(Int32 pointerID, ref POINTER_TOUCH_INFO touchInfo);

        /// <summary>
        /// Fills pen data including pressure, rotation and pen flags, which supply IsEraser.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        static extern bool GetPointerPenInfo(Int32 pointerID, ref POINTER_PEN_INFO penInfo);

        /// <summary>
        /// Defines function calls used by GetRawInputData.
        /// </summary>
        /// 
        enum RawInputCommand : int
        {
            /// <summary>
            /// Input asks GetRawInputData for the whole RAWINPUT record, header plus device data,
            /// not just the header.
            /// </summary>
            Input = 0x10000003,
            Header = 0x10000005
        }

        /// <summary>
        /// Retrieves the raw input from the specified device.
        /// </summary>
        /// <param name="hRawInput">Handle to WM_INPUT structure.</param>
        /// <param name="uiCommand">Command.</param>
        /// <param name="pData">Buffer.</param>
        /// <param name="pcbSize">Buffer size.</param>
        /// <param name="cbSizeHeader">Header size.</param>
        /// <returns>Returns the buffer size of the copied data; otherwise,
        /// 0 for copying succeeded or (UINT)-1 for copying failed.</returns>
        [DllImport("User32.dll")]
        static extern int GetRawInputData(IntPtr hRawInput, RawInputCommand uiCommand,
            [Out] byte[] pData, ref int pcbSize, int cbSizeHeader);

        /// <summary>
        /// Retrieves the raw input from the specified device.
        /// </summary>
        /// <param name="hRawInput">Handle to WM_INPUT structure.</param>
        /// <param name="uiCommand">Command.</param>
        /// <param name="pData">Buffer.</param>
        /// <param name="pcbSize">Buffer size.</param>
        /// <param name="cbSizeHeader">Header size.</param>
        /// <returns>Returns the buffer size of the copied data; otherwise,
        /// 0 for copying succeeded or (UINT)-1 for copying failed.</returns>
        [DllImport("User32.dll")]
        static extern int GetRawInputData(IntPtr hRawInput, RawInputCommand uiCommand,
            IntPtr pData, ref int pcbSize, int cbSizeHeader);

        #endregion

        #region Constructor

        /// <summary>
        /// The device type decides whether raw HID input is registered and parsed; it cannot be
        /// changed after construction.
        /// </summary>
        public PointerHandler(Window window, TouchDeviceType devType = TouchDeviceType.Standard)
        {
            downRaised = new Dictionary<int, PointerEventArgs>();

            deviceList = new Dictionary<string, SmartData>();


            // EnsureHandle creates the native window if it does not exist yet, so the handler can
            // be built before the window is shown.
            var hwnd = new WindowInteropHelper(window).EnsureHandle();


            // Must be set before RegisterWin32Event, which reads it to decide on raw input
            // registration.
            deviceType = devType;

            RegisterWin32Event(hwnd);
        }

        /// <summary>
        /// Unregisters only while a handle is active; because UnregisterWin32Event zeroes
        /// activeHandle, a second call, or a call after WM_CLOSE, does nothing.
        /// </summary>
        public void Dispose()
        {
            if (activeHandle != IntPtr.Zero)
            {
                UnregisterWin32Event(activeHandle);
            }
        }

        /// <summary>
        /// Prepares the window for pointer input, then hooks WindowProc; activeHandle is set last,
        /// only after every step has run.
        /// </summary>
        private void RegisterWin32Event(IntPtr windowHandle)
        {
            // Turns off the touch feedback from  win8/10
            SystemUtils.RemoveTouchFeedback(windowHandle);

            //Turn off PressAndHold
            SystemUtils.TogglePressAndHold(windowHandle, false);

            // tells windows not to cache touch events and pack them 
            //up as mouse events at later time.
            SystemUtils.RegisterTouchWindow(windowHandle, SystemUtils.TouchWindowFlag.WantPalm);

            // Mouse input then also arrives as WM_POINTER messages, where the PT_MOUSE case clears
            // the shared primary args.
            SystemUtils.EnableMouseInPointer(true);

            // Raw digitizer reports are only needed to build SmartData, so Standard devices skip
            // this registration.
            if (deviceType != TouchDeviceType.Standard)
            {
                SystemUtils.RAWINPUTDEVICE device = new SystemUtils.RAWINPUTDEVICE();
                device.WindowHandle = windowHandle;
                device.UsagePage = SystemUtils.HIDUsagePage.Digitizer;
                device.Usage = SystemUtils.HIDUsage.Mouse;

                // InputSink lets the window receive raw input even when it is not in the
                // foreground.
                device.Flags = (SystemUtils.RawInputDeviceFlags.InputSink);

                // A failed registration is only written to the console; pointer events still work,
                // but RawData gets no parsed SmartData.
                if (!SystemUtils.RegisterRawInputDevices(device))
                {
                    Console.WriteLine("Failed to register usage: finger");
                }
            }

            // Clears state left from an earlier registration so old SmartData and pointer IDs do
            // not leak into the new session.
            lastRawData = null;

            downRaised.Clear();

            // FromHwnd gives null for a handle not owned by a WPF HwndSource; then no hook is
            // added and no events are raised.
            var source = HwndSource.FromHwnd(windowHandle);
            if (source != null)
            {
                source.AddHook(WindowProc);
            }

            activeHandle = windowHandle;
        }

        /// <summary>
        /// Reverses RegisterWin32Event for the given handle and removes the WindowProc hook.
        /// </summary>
        private void UnregisterWin32Event(IntPtr windowHandle)
        {
            SystemUtils.UnregisterTouchWindow(windowHandle);

            if (deviceType != TouchDeviceType.Standard)
            {
                SystemUtils.RAWINPUTDEVICE device = new SystemUtils.RAWINPUTDEVICE();
                // Win32 requires a null target window when a usage is registered with the Remove
                // flag.
                device.WindowHandle = IntPtr.Zero;
                device.UsagePage = SystemUtils.HIDUsagePage.Digitizer;
                device.Usage = SystemUtils.HIDUsage.Mouse;

                device.Flags = SystemUtils.RawInputDeviceFlags.Remove;

                SystemUtils.RegisterRawInputDevices(device);

                lastRawData = null;

                // Pending pointers are forgotten here, so a later up for one of them finds no
                // entry and raises no PointerUp.
                downRaised.Clear();
            }

            var hwndSource = HwndSource.FromHwnd(windowHandle);
            if (hwndSource != null)
            {
                hwndSource.RemoveHook(WindowProc);
            }

            // Only forgets the active handle when it is the one being removed, so Dispose knows
            // whether anything is still registered.
            if (windowHandle == activeHandle)
            {
                activeHandle = IntPtr.Zero;
            }
        }
        #endregion

        #region Event

        /// <summary>
        /// Raised synchronously inside WindowProc; a handler can set Handled on the args to mark
        /// the Windows message as handled.
        /// </summary>
        public event EventHandler<PointerEventArgs> PointerDown;
        public event EventHandler<PointerEventArgs> PointerUp;
        public event EventHandler<PointerEventArgs> PointerMove;

        #endregion

        #region Static Properties

        /// <summary>
        /// Static, so it is shared by every handler instance; set by primary in-contact down or
        /// move, kept pointing at the args of a primary up, and reset to null by any mouse pointer
        /// message.
        /// </summary>
        public static PointerEventArgs CurrentPrimaryInContactPointerEventArgs { get; private set; }

        /// <summary>
        /// Returns the latest in-contact args for a pointer that is currently down, or null once it
        /// is up or was never seen.
        /// </summary>
        public PointerEventArgs GetLastInContactPointerEventArgsFromId(int pointerID)
        {
            PointerEventArgs value;
            downRaised.TryGetValue(pointerID, out value);
            return value;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Hook for the window's messages; it always returns zero and reports handling only through
        /// the handled flag, and any exception is logged and swallowed so it does not leave the
        /// hook.
        /// </summary>
        protected IntPtr WindowProc(IntPtr hWnd, int msg, IntPtr wparam, IntPtr lparam, ref bool handled)
        {
            try
            {
                switch (msg)
                {
                    // Raw HID reports carry the pen and button data that pointer messages lack;
                    // they are parsed into SmartData here.
                    case 0xFF: //WM_INPUT
                        {
                            // Standard devices were never registered for raw input, so their
                            // reports are not parsed.
                            if (deviceType == TouchDeviceType.Standard)
                            {
                                break;
                            }

                            // Two-call pattern: the first call with a null buffer only writes the
                            // needed size and returns zero on success.
                            int dataSize = 0;

                            //First get the data size
                            if (GetRawInputData(
                                lparam,
                                RawInputCommand.Input,
                                IntPtr.Zero,
                                ref dataSize,
                                Marshal.SizeOf(typeof(SystemUtils.RAWINPUTHEADER))) != 0)
                            {
                                break;
                            }

                            // Reports shorter than 2 bytes or longer than 70 bytes are not read.
                            if (dataSize < 2 || dataSize > 70)
                            {
                                break;
                            }

                            //allocate memory for RAWINPUT
                            IntPtr buf = Marshal.AllocHGlobal(dataSize);

                            // The break statements inside this try leave the case but still run
                            // the finally block, so the unmanaged buffer is always freed.
                            try
                            {
                                //get the actual data
                                if (GetRawInputData(
                                    lparam,
                                    RawInputCommand.Input,
                                    buf,
                                    ref dataSize,
                                    Marshal.SizeOf(typeof(SystemUtils.RAWINPUTHEADER))) != dataSize)
                                {
                                    // The call returns the number of bytes copied; any other count
                                    // means the read did not succeed and the report is dropped.
                                    break;
                                }

                                //build the struct header from the raw data

                                SystemUtils.RAWINPUT header = (SystemUtils.RAWINPUT)Marshal.PtrToStructure(
                                    buf, typeof(SystemUtils.RAWINPUT));

                                // Only HID reports carry the digitizer bytes; mouse and keyboard
                                // records are skipped.
                                if (header.header.Type != SystemUtils.RawInputType.HID)
                                {
                                    break;
                                }

                                // Payload size is the size of one report times the number of
                                // reports, for example Size 10 and Count 1 give a 10-byte buffer,
                                // which later takes the 9-to-14-byte branch.
                                var dataBuf = new byte[header.hid.Size * header.hid.Count];
                                // The HID bytes start after the header and the two uint fields of
                                // RAWHID that hold report size and count; the header size changes
                                // with the process bitness, so it is measured rather than fixed.
                                Marshal.Copy(new IntPtr(buf.ToInt64()
                                    + Marshal.SizeOf(typeof(SystemUtils.RAWINPUTHEADER))
                                    + Marshal.SizeOf(typeof(uint))
                                    + Marshal.SizeOf(typeof(uint))),
                                       dataBuf, 0, (int)(header.hid.Size * header.hid.Count));

                                SmartData data = new SmartData();

                                //Check if driver mode or not
                                if (((App)Current).SmartInDriverMode && dataBuf.Length >= 2)
                                {
                                    // In driver mode byte 0 is used as the ID and bits 4 and 8 of
                                    // byte 1 as the eraser flags.
                                    var id = dataBuf[0];
                                    bool flag4 = (dataBuf[1] & 4) == 4;
                                    bool flag8 = (dataBuf[1] & 8) == 8;

                                    data = new SmartData { ID = id };
                                    // Both bits set gives IsEraser, only bit 8 gives IsBigEraser,
                                    // anything else gives neither; for example byte 1 of 0x0C is
                                    // an eraser and 0x08 a big eraser.
                                    data.IsEraser = flag4 & flag8;
                                    data.IsBigEraser = flag8 && !flag4;

                                    // IDs 5, 10, 11 and 12 get fixed colours; any other ID leaves
                                    // Color at its default.
                                    if (id == 5)
                                    {
                                        data.Color = (Color)ColorConverter.ConvertFromString("#000000");
                                    }
                                    else
                                    {
                                        switch (id)
                                        {
                                            case 10:
                                                data.Color = (Color)ColorConverter.ConvertFromString("#FF0000");
                                                break;
                                            case 11:
                                                data.Color = (Color)ColorConverter.ConvertFromString("#004F99");
                                                break;
                                            case 12:
                                                data.Color = (Color)ColorConverter.ConvertFromString("#00FF00");
                                                break;
                                        }
                                    }
                                }
                                else if (dataBuf.Length >= 15)
                                {
                                    // Byte at idx 3 corresponds to ButtonStates, byte at idx 2 corresponds to colour 
                                    var buttonStates = dataBuf[3];

                                    // BitConverter reads the two bytes in machine byte order; on a
                                    // little-endian machine bytes 0x64 then 0x00 give 100, which
                                    // does not count as above 100.
                                    var tipPressure = BitConverter.ToInt16(new byte[] { dataBuf[11], dataBuf[12] }, 0);

                                    var realTipPressure = BitConverter.ToInt16(new byte[] { dataBuf[13], dataBuf[14] }, 0);

                                    bool flag4 = (dataBuf[1] & 4) == 4;
                                    bool flag8 = (dataBuf[1] & 8) == 8;

                                    data = new SmartData { ID = buttonStates };
                                    data.IsEraser = flag4 & flag8;
                                    data.IsBigEraser = flag8 && !flag4;

                                    // With no button state the eraser kind comes from pressure:
                                    // tip above 100 means big eraser, otherwise real pressure up
                                    // to 100 means eraser, and anything higher means big eraser.
                                    // For example tip 50 and real 150 give a big eraser. These
                                    // only set one flag to true and leave the other at its
                                    // bit-derived value.
                                    if (buttonStates == 0)
                                    {
                                        if (tipPressure > 100)
                                        {
                                            data.IsBigEraser = true;
                                        }
                                        else if (realTipPressure <= 100)
                                        {
                                            data.IsEraser = true;
                                        }
                                        else
                                        {
                                            data.IsBigEraser = true;
                                        }
                                    }

                                    // With the colour preference on, byte 2 picks a palette entry
                                    // through ColorMap; otherwise button states 1 to 4 get fixed
                                    // colours and any other state keeps the default Color.
                                    var colourEnabled = ((App)Current).SmartPrefColourEnabled;
                                    if (colourEnabled)
                                    {
                                        var colorIndex = dataBuf[2];

                                        //Change the colour of the pen
                                        data.Color = (Color)ColorConverter.ConvertFromString(ColorMap.GetColorFromIndex(colorIndex));
                                    }
                                    else
                                    {
                                        switch (buttonStates)
                                        {
                                            case 1:
                                                data.Color = (Color)ColorConverter.ConvertFromString("#00FF00");
                                                break;
                                            case 2:
                                                data.Color = (Color)ColorConverter.ConvertFromString("#004F99");
                                                break;
                                            case 3:
                                                data.Color = (Color)ColorConverter.ConvertFromString("#000000");
                                                break;
                                            case 4:
                                                data.Color = (Color)ColorConverter.ConvertFromString("#FF0000");
                                                break;
                                        }
                                    }
                                }
                                else if (dataBuf.Length >= 9)
                                {
                                    // Reports of 9 to 14 bytes use byte 2 as both ID and colour
                                    // index, with two 16-bit pressures at bytes 5–6 and 7–8.
                                    var colorIndex = dataBuf[2];

                                    var pressure = BitConverter.ToInt16(new byte[] { dataBuf[5], dataBuf[6] }, 0);

                                    var secondaryPressure = BitConverter.ToInt16(new byte[] { dataBuf[7], dataBuf[8] }, 0);

                                    bool flag4 = (dataBuf[1] & 4) == 4;
                                    bool flag8 = (dataBuf[1] & 8) == 8;

                                    data = new SmartData { ID = colorIndex };
                                    data.IsEraser = flag4 & flag8;
                                    data.IsBigEraser = flag8 && !flag4;

                                    // Index 1 uses the same pressure rule as button state 0 in the
                                    // longer report: primary pressure above 100 means big eraser,
                                    // otherwise secondary up to 100 means eraser, otherwise big
                                    // eraser.
                                    if (colorIndex == 1)
                                    {
                                        if (pressure > 100)
                                        {
                                            data.IsBigEraser = true;
                                        }
                                        else if (secondaryPressure <= 100)
                                        {
                                            data.IsEraser = true;
                                        }
                                        else
                                        {
                                            data.IsBigEraser = true;
                                        }
                                    }

                                    if (App.Current.SmartPrefColourEnabled)
                                    {
                                        var colourIndex = dataBuf[2];

                                        //Change the colour of the pen
                                        data.Color = (Color)ColorConverter.ConvertFromString(ColorMap.GetColorFromIndex(colourIndex));
                                    }
                                    else
                                    {
                                        // Without the colour preference only indices 2 to 4 get
                                        // fixed colours; index 1 and any other index keep the
                                        // default Color.
                                        switch (colorIndex)
                                        {
                                            case 2:
                                                data.Color = (Color)ColorConverter.ConvertFromString("#004F99");
                                                break;
                                            case 3:
                                                data.Color = (Color)ColorConverter.ConvertFromString("#000000");
                                                break;
                                            case 4:
                                                data.Color = (Color)ColorConverter.ConvertFromString("#FF0000");
                                                break;
                                        }
                                    }
                                }
                                else
                                {
                                    // Reports under 9 bytes outside driver mode are dropped here,
                                    // leaving deviceList and lastRawData unchanged.
                                    break;
                                }

                                if (data != null)
                                {
                                    // Keyed by the device handle string, which the pointer cases
                                    // match against the pointer's SourceDevice string.
                                    deviceList.AddOrUpdate(header.header.Device.ToString(), data, null);
                                }

                                // Also kept as the most recent data, for pointers whose device has
                                // no entry.
                                lastRawData = data;
                            }
                            finally
                            {
                                Marshal.FreeHGlobal(buf);
                            }

                            break;
                        }
                    // Down and update share one path: whether Down or Move is raised depends on
                    // downRaised, not on which of the two messages arrived.
                    case 0x0246: //WM_POINTERDOWN
                    case 0x0245: //WM_POINTERUPDATE
                        {
                            // The pointer ID sits in the low 16 bits of wParam.
                            uint pointerID = GET_POINTERID_WPARAM(DravoVo.Utils.Converter.ToUInt(wparam, 0u, null));

                            POINTER_INPUT_TYPE pointerType;
                            if (!GetPointerType(pointerID, out pointerType))
                            {
                                break;
                            }

                            PointerEventArgs pargs = null;

                            switch (pointerType)
                            {
                                case POINTER_INPUT_TYPE.PT_TOUCH: // we're using touch          
                                    {
                                        POINTER_TOUCH_INFO ti = new POINTER_TOUCH_INFO();
                                        if (!GetPointerTouchInfo((int)pointerID, ref ti))
                                        {
                                            break;
                                        }

                                        pargs = new PointerEventArgs(hWnd);
                                        pargs.PointerInfo = ti.PointerInfo;
                                        // Contact size is the touch rectangle's width and height,
                                        // each at least 1; for example Left 100 and Right 112 give
                                        // a width of 12, and a zero-width contact gives 1.
                                        pargs.Size = new Size(Math.Max(1, Math.Abs(ti.ContactArea.Right - ti.ContactArea.Left)), Math.Max(1, Math.Abs(ti.ContactArea.Bottom - ti.ContactArea.Top)));
                                        // Pointer pressure runs from 0 to 1024, so 512 becomes a
                                        // factor of 0.5.
                                        pargs.PressureFactor = (float)ti.Pressure / (float)1024;
                                        pargs.Orientation = ti.Orientation;

                                        break;
                                    }
                                case POINTER_INPUT_TYPE.PT_PEN: // we're using a Pen
                                    {
                                        POINTER_PEN_INFO pi = new POINTER_PEN_INFO();
                                        if (!GetPointerPenInfo((int)pointerID, ref pi))
                                        {
                                            break;
                                        }
                                        // Pens report no contact area, so a fixed 1 by 1 size is
                                        // used and orientation comes from the pen's rotation.
                                        pargs = new PointerEventArgs(hWnd)
                                        {
                                            PointerInfo = pi.PointerInfo,
                                            Size = new System.Windows.Size(1, 1),
                                            PressureFactor = ((float)(pi.Pressure) / 1024),
                                            Orientation = pi.Rotation,
                                            IsEraser = pi.PenFlags.HasFlag(PEN_FLAGS.ERASER)
                                        };

                                        break;
                                    }

                                // Mouse pointers build no args, so after clearing the shared
                                // primary args they leave at the null check below.
                                case POINTER_INPUT_TYPE.PT_MOUSE: // we're using a mouse          
                                    {
                                        CurrentPrimaryInContactPointerEventArgs = null;
                                        break;
                                    }

                                default:
                                    break;
                            }

                            if (pargs == null)
                            {
                                break;
                            }

                            SmartData deviceData;
                            // Data stored for this pointer's own device wins over the last report,
                            // and it also becomes lastRawData for later pointers without their own
                            // entry.
                            if (deviceList.TryGetValue(pargs.PointerInfo.SourceDevice.ToString(), out deviceData))
                            {
                                lastRawData = deviceData;
                            }

                            pargs.RawData = lastRawData;

                            // Smart6000 input always gets a fixed pressure factor of 0.5, whatever
                            // the device reported.
                            if (deviceType == TouchDeviceType.Smart6000)
                            {
                                pargs.PressureFactor = 0.5f;
                            }

                            // Pointers not in contact, such as a hovering pen, raise no event and
                            // leave downRaised unchanged.
                            if (!pargs.PointerInfo.PointerFlags.HasFlag(POINTER_FLAGS.INCONTACT))
                            {
                                break;
                            }

                            if (pargs.IsPrimary)
                            {
                                CurrentPrimaryInContactPointerEventArgs = pargs;
                            }

                            // The first in-contact message for an ID adds it and raises
                            // PointerDown; later ones replace the stored args and raise
                            // PointerMove, so PointerUp later receives the last in-contact state.
                            if (downRaised.ContainsKey((int)pointerID))
                            {
                                downRaised[(int)pointerID] = pargs;

                                if (PointerMove != null)
                                {
                                    PointerMove(this, pargs);
                                }
                            }
                            else
                            {
                                downRaised.Add((int)pointerID, pargs);

                                if (PointerDown != null)
                                {
                                    PointerDown(this, pargs);
                                }
                            }

                            // Copies the Handled value the event handlers left on the args back to
                            // WPF.
                            handled = pargs.Handled;
                        }
                        break;

                    // The up event reuses the args stored by the last down or move, so its
                    // position and data are those of the last in-contact message, not read from
                    // this message.
                    case 0x0247: //WM_POINTERUP
                        {
                            uint pointerID = GET_POINTERID_WPARAM(DravoVo.Utils.Converter.ToUInt(wparam, 0u, null));

                            // An up for an ID that never raised PointerDown, or whose entry was
                            // cleared, is ignored.
                            if (!downRaised.TryRemove((int)pointerID, out PointerEventArgs value) || value == null)
                            {
                                break;
                            }

                            // Dropping the device entry means the next pointer from that device
                            // uses lastRawData until a new WM_INPUT report arrives for it.
                            if (deviceList != null && deviceList.Count > 0)
                            {
                                var deviceKey = value.PointerInfo.SourceDevice.ToString();
                                if (deviceList.ContainsKey(deviceKey))
                                {
                                    deviceList.Remove(deviceKey);
                                }
                            }

                            // After a primary pointer is released the shared property still holds
                            // its final args, not null.
                            if (value.IsPrimary)
                            {
                                CurrentPrimaryInContactPointerEventArgs = value;
                            }

                            if (PointerUp != null)
                            {
                                PointerUp(this, value);
                            }

                            handled = value.Handled;
                        }
                        break;

                    // Closing the window removes the hook and raw input registration and zeroes
                    // activeHandle, so a later Dispose does nothing.
                    case 0x0010: //WM_CLOSE
                        UnregisterWin32Event(hWnd);
                        break;

                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                // If no logger is registered the null-conditional skips logging and the exception
                // is still swallowed.
                ServiceLocator.Default.Resolve<ILogger>()?.Error(ex);
            }

            // Zero is returned for every message.
            return IntPtr.Zero;
        }

        /// <summary>
        /// Keeps the low 16 bits; for example a wParam of 0x00010005 gives pointer ID 5.
        /// </summary>
        private static uint GET_POINTERID_WPARAM(uint wParam)
        {
            return wParam & 0xFFFF;
        }

        #endregion
    }
}
