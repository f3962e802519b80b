/*
 * Sequential interop layout of a Wi-Fi network name: a length, then an inline 32-character string.
 */
namespace DravoVo.Utils
{
    using System.Runtime.InteropServices;

    [StructLayout(LayoutKind.Sequential)]
    internal struct Dot11SSID
    {
        public int Length;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string Value;
    }
}
