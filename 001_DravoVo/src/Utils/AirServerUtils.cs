/*
 * Checks whether an executable bundled under the application folder exists and, if it does,
 * whether the local-machine registry holds an activation value for it. The activation check runs
 * the install check first. Any exception while reading the registry is logged and counted as not
 * activated.
 */
using Microsoft.Win32;
using System;

namespace DravoVo.Utils
{
    public class AirServerUtils
    {
        public static bool GetIsInstalled()
        {
            string airServerPath = FileUtils.GetAbsolutePath("{AppFolder}/air_server/AirServer.exe");
            return System.IO.File.Exists(airServerPath);
        }

        public static bool GetIsAlreadyActivated()
        {
            bool isAlreadyActivated = false;
            // Without the executable, the registry is never read and the result is false.
            if (!GetIsInstalled())
                return isAlreadyActivated;
            try
            {
                // The key is opened read-only. It is null when the key is absent, which leaves the
                // result false.
                RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(
                    "SOFTWARE\\App Dynamic\\AirServer\\ProductActication", /*writable=*/false
                );
                const string machineActivationKey = "machineActivation";
                if (registryKey != null)
                {
                    // The stored value is converted to a string, and an empty or whitespace-only
                    // value counts as not activated.
                    isAlreadyActivated = !string.IsNullOrWhiteSpace(
                        Converter.ToString(registryKey.GetValue(machineActivationKey), null)
                    );
                    registryKey.Close();
                }
            }
            catch (Exception ex)
            {
                // The null-conditional call skips logging when no logger resolves, and the method
                // still returns false.
                ServiceLocator.Default.Resolve<ILogger>()?.Error(ex);
                isAlreadyActivated = false;
            }
            return isAlreadyActivated;
        }
    }
}
