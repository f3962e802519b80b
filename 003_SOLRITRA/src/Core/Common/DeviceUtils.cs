using UHWID;

namespace SOLRITRA.Core.Common
{
    public static class DeviceUtils
    {
        /// <summary>
        /// This device's unique id: its hardware id, the one its licence and server info report.
        /// </summary>
        public static string GetDeviceUniqueId()
        {
            return UHWIDEngine.UID;
        }
    }
}
