/*
 * Notification record passed to the callback by reference: source flags, a code, the interface
 * GUID, and DataSize bytes of payload at DataPtr.
 */
namespace DravoVo.Utils
{
    using System;
    using System.Runtime.InteropServices;

    internal struct WlanNotificationData
    {
        public WlanNotificationSource Source;

        public int Code;

        public Guid InterfaceGuid;

        public int DataSize;

        public IntPtr DataPtr;
    }

    [Flags]
    internal enum WlanNotificationSource : uint
    {
        None = 0x00000000,
        /// <summary>
        /// All covers the low 16 bits, so it includes every named source flag.
        /// </summary>
        All = 0x0000FFFF,
        ACM = 0x00000008,
        MSM = 0x00000010,
        Security = 0x00000020,
        IHV = 0x00000040
    }

    internal delegate void WlanNotificationEventHandler(ref WlanNotificationData notificationData, IntPtr context);
}
