using System;
using System.Management;
using System.Runtime.CompilerServices;
using SOLRITRA.Core.Common;

namespace SOLRITRA.Core
{
    /// <summary>
    /// What the server tells others about this machine: its name and its local address.
    /// </summary>
    public static class NetworkUtils
    {
        // This function gets the machine computer description or return the machine computer name
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetMachineComputerDescriptionOrName()
        {
            string computerDescription = null;

            try
            {
                using (var mc = new ManagementClass("Win32_OperatingSystem"))
                using (var moc = mc.GetInstances())
                using (var enumerator = moc.GetEnumerator())
                    while (enumerator.MoveNext())
                    {
                        var properties = (ManagementObject)enumerator.Current;

                        // Takes the first OS instance that exposes Description; a null Value would
                        // throw and be swallowed by the empty catch below.
                        if (properties.Properties["Description"] != null)
                        {
                            computerDescription = properties.Properties["Description"].Value.ToString();
                            break;
                        }
                    }
            }
            catch
            {
            }

            // Falls back to the machine name when WMI fails or the description is blank.
            if (string.IsNullOrEmpty(computerDescription))
                return Environment.MachineName;

            return computerDescription;
        }

        /// <summary>
        /// This machine's local address, the one its outgoing traffic leaves from.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetLocalIp()
        {
            return HttpUtils.GetIPAddress();
        }
    }
}
