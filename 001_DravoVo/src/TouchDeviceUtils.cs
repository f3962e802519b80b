/*
 * Lists touch and digitizer devices in two separate ways. GetTouchDeviceNameList creates a COM
 * object from a fixed class ID and casts it to ITabletManager. It wraps each tablet index in a
 * TouchTablet and returns the names of those whose Kind is Touch. EnumerateDevices calls the Win32
 * raw input API twice, first for the device count and then for the list. It keeps each device
 * whose HID usage page is digitizer with one of four usages, keyed by device handle. The nested
 * structs and enums mirror native layouts so the marshaler can copy them to and from unmanaged
 * memory.
 */
using System.Collections.Generic;
using System.Linq;
using System;
using System.Runtime.InteropServices;
using System.Windows.Automation.Peers;

namespace DravoVo
{
    public class TouchDeviceUtils
    {
        // Constants that determine the HID usage page and usage IDs that are relevant
        public const ushort HID_USAGE_PAGE_DIGITIZER = 0x0D;
        /// <summary>
        /// These four usage IDs are the only ones GetTouchDeviceInfo accepts on usage page 0x0D.
        /// Any other usage on that page yields null.
        /// </summary>
        public const ushort HID_USAGE_DIGITIZER_DIGITIZER = 0x01;
        public const ushort HID_USAGE_DIGITIZER_PEN = 0x02;
        public const ushort HID_USAGE_DIGITIZER_LIGHTPEN = 0x03;
        public const ushort HID_USAGE_DIGITIZER_TOUCHSCREEN = 0x04;

        // Native structure and method imports from user32.dll
        [DllImport("user32.dll")]
        static extern uint GetRawInputDeviceList(IntPtr pRawInputDeviceList, ref uint uiNumDevices, uint cbSize);

        /// <summary>
        /// pcbSize is in/out. With RIDI_DEVICEINFO, pData receives a RID_DEVICE_INFO whose cbSize
        /// must be set before the call.
        /// </summary>
        [DllImport("user32.dll")]
        static extern uint GetRawInputDeviceInfo(IntPtr hDevice, uint uiCommand, IntPtr pData, ref uint pcbSize);

        /// <summary>
        /// Builds a fresh tablet collection on every call. Returns an empty list when no tablet has
        /// Kind Touch.
        /// </summary>
        public List<string> GetTouchDeviceNameList()
        {
            return TouchTabletCollection()
                   .Where(t => t.Kind == TouchDeviceKind.Touch)
                   .Select(t => t.Name)
                   .ToList();
        }

        /// <summary>
        /// Replaced by each TouchTabletCollection call and read by the indexer, so it reflects only
        /// the latest enumeration.
        /// </summary>
        List<TouchTablet> tablets;

        private List<TouchTablet> TouchTabletCollection()
        {
            // The cast two lines below throws InvalidCastException if the created object does not
            // implement ITabletManager.
            Type typePtr = Type.GetTypeFromCLSID(new Guid("A5B020FD-E04B-4e67-B65A-E7DEED25B2CF"));
            object objPtr = Activator.CreateInstance(typePtr);
            ITabletManager manager = (ITabletManager)objPtr;

            int tabletCount = 0;
            // A count of 0 skips the loop and returns an empty list.
            manager.GetTabletCount(out tabletCount);
            Count = tabletCount;
            tablets = new List<TouchTablet>(tabletCount);

            for (int i = 0; i < tabletCount; i++)
            {
                // Each TouchTablet is built from the shared manager and its zero-based index.
                tablets.Add(new TouchTablet(manager, i));
            }
            return tablets;
        }
        private int Count { get; set; }
        private TouchTablet this[int index] => tablets[index];

        // Method to enumerate all input devices and filter for HID devices
        public static Dictionary<IntPtr, DeviceInfo> EnumerateDevices()
        {
            Dictionary<IntPtr, DeviceInfo> devices = new Dictionary<IntPtr, DeviceInfo>();
            uint deviceCount = 0;
            // One stride serves both the buffer size and each entry's offset. With sequential
            // layout it is 16 on 64-bit (8-byte handle, 4-byte int, padding) and 8 on 32-bit.
            int rawInputSize = Marshal.SizeOf(typeof(RAWINPUTDEVICELIST));

            // First call to determine the count of devices
            if (GetRawInputDeviceList(IntPtr.Zero, ref deviceCount, (uint)rawInputSize) == 0)
            {
                // Buffer size is stride times count, so five devices on 64-bit need 80 bytes.
                IntPtr pDeviceList = Marshal.AllocHGlobal((int)(rawInputSize * deviceCount));
                // Second call to retrieve the device list
                GetRawInputDeviceList(pDeviceList, ref deviceCount, (uint)rawInputSize);

                // Process each device in the list
                for (int i = 0; i < deviceCount; i++)
                {
                    // Entry i starts at base plus stride times i; on 64-bit, i = 2 starts 32 bytes
                    // in.
                    RAWINPUTDEVICELIST rid = (RAWINPUTDEVICELIST)Marshal.PtrToStructure(
                        new IntPtr(pDeviceList.ToInt64() + rawInputSize * i),
                        typeof(RAWINPUTDEVICELIST));

                    // Null means the device is not a recognised digitizer, so it is left out.
                    DeviceInfo device = GetTouchDeviceInfo(rid);
                    // A handle seen twice keeps its first entry.
                    if (device != null && !devices.ContainsKey(rid.hDevice))
                    {
                        devices.Add(rid.hDevice, device);
                    }
                }
                Marshal.FreeHGlobal(pDeviceList);
            }
            else
            {
                // Reached when the count query returns nonzero, so no list is read.
                throw new ApplicationException("An error occurred while retrieving the list of devices.");
            }

            return devices;
        }

        // Helper method to extract detailed information about a HID digitizer device
        private static DeviceInfo GetTouchDeviceInfo(RAWINPUTDEVICELIST device)
        {
            // Used both as the struct's declared size and as the in/out buffer size for the native
            // call.
            uint size = (uint)Marshal.SizeOf(typeof(RID_DEVICE_INFO));
            RID_DEVICE_INFO deviceInfo = new RID_DEVICE_INFO();
            deviceInfo.cbSize = (int)size;
            IntPtr pDeviceInfo = Marshal.AllocHGlobal((int)size);
            // Copies the struct, including cbSize, into the unmanaged buffer so the native side
            // sees the size it expects.
            Marshal.StructureToPtr(deviceInfo, pDeviceInfo, false);
            GetRawInputDeviceInfo(device.hDevice, (uint)RawInputDeviceInformationCommand.RIDI_DEVICEINFO, pDeviceInfo, ref size);

            // Reads back the filled struct before the buffer is freed.
            deviceInfo = (RID_DEVICE_INFO)Marshal.PtrToStructure(pDeviceInfo, typeof(RID_DEVICE_INFO));
            Marshal.FreeHGlobal(pDeviceInfo);
            DeviceInfo deviceDetails = null;

            // Check if the device is a digitizer
            if (deviceInfo.hid.usUsagePage == HID_USAGE_PAGE_DIGITIZER)
            {
                switch (deviceInfo.hid.usUsage)
                {
                    case HID_USAGE_DIGITIZER_DIGITIZER:
                    case HID_USAGE_DIGITIZER_PEN:
                    case HID_USAGE_DIGITIZER_LIGHTPEN:
                    case HID_USAGE_DIGITIZER_TOUCHSCREEN:
                        deviceDetails = new DeviceInfo();
                        deviceDetails.deviceHandle = device.hDevice;
                        deviceDetails.deviceType = "HID";
                        // IDs are stored as decimal text of the int, so a vendor ID of 0x1234
                        // becomes "4660".
                        deviceDetails.productId = deviceInfo.hid.dwProductId.ToString();
                        deviceDetails.vendorId = deviceInfo.hid.dwVendorId.ToString();
                        break;
                }
            }

            return deviceDetails;
        }
        
        /// <summary>
        /// Plain data holder returned as dictionary values by EnumerateDevices.
        /// </summary>
        public class DeviceInfo
        {
            public IntPtr deviceHandle;
            public string deviceType;
            public string vendorId;
            public string productId;
        }

        // Struct definitions for raw input and device information...
        [StructLayout(LayoutKind.Sequential)]
        internal struct RAWINPUTDEVICELIST
        {
            public IntPtr hDevice;
            [MarshalAs(UnmanagedType.U4)]
            public int dwType;
        }

        /// <summary>
        /// Explicit offsets reproduce the native union: cbSize at 0, dwType at 4 and the
        /// type-specific block at 8.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        public struct RID_DEVICE_INFO
        {
            [FieldOffset(0)]
            public int cbSize;

            [FieldOffset(4)]
            public RawInputDeviceType dwType;

            /// <summary>
            /// mouse, keyboard and hid overlay the same bytes at offset 8. dwType says which one
            /// the native side filled.
            /// </summary>
            [FieldOffset(8)]
            public RID_DEVICE_INFO_MOUSE mouse;
            [FieldOffset(8)]
            public RID_DEVICE_INFO_KEYBOARD keyboard;
            [FieldOffset(8)]
            public RID_DEVICE_INFO_HID hid;
        }

        /// <summary>
        /// Field order must match the native HID info block, because sequential layout copies it
        /// field by field.
        /// </summary>
        public struct RID_DEVICE_INFO_HID
        {
            public int dwVendorId;
            public int dwProductId;
            public int dwVersionNumber;
            public ushort usUsagePage;
            public ushort usUsage;
        }
        /// <summary>
        /// Values match the native RIM_TYPE constants reported in dwType.
        /// </summary>
        public enum RawInputDeviceType
        {
            RIM_TYPEMOUSE = 0,
            RIM_TYPEKEYBOARD = 1,
            RIM_TYPEHID = 2
        }
        public struct RID_DEVICE_INFO_KEYBOARD
        {
            public int dwType;
            public int dwSubType;
            public int dwKeyboardMode;
            public int dwNumberOfFunctionKeys;
            public int dwNumberOfIndicators;
            public int dwNumberOfKeysTotal;
        }

        public struct RID_DEVICE_INFO_MOUSE
        {
            public int dwId;
            public int dwNumberOfButtons;
            public int dwSampleRate;
            [MarshalAs(UnmanagedType.Bool)]
            public bool fHasHorizontalWheel;
        }

        /// <summary>
        /// Command codes for the uiCommand argument of GetRawInputDeviceInfo. Only RIDI_DEVICEINFO
        /// is used here.
        /// </summary>
        public enum RawInputDeviceInformationCommand
        {
            RIDI_PREPARSEDDATA = 0x20000005,
            RIDI_DEVICENAME = 0x20000007,
            RIDI_DEVICEINFO = 0x2000000B
        }
    }
}
