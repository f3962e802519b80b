using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace DravoVo.Utils
{
    /// <summary>
    /// The kiosk mode of the device, set and removed by the KioskMode tool beside the program
    /// (KioskMode.exe -m:install / -m:remove).
    /// </summary>
    public static class CustomShell
    {
        public static Task<bool> InstallAsync() => RunKioskModeAsync("install");

        public static Task<bool> UninstallAsync() => RunKioskModeAsync("remove");

        private static Task<bool> RunKioskModeAsync(string mode) => Task.Run(() =>
        {
            try
            {
                var start = new ProcessStartInfo(FileUtils.GetAbsolutePath("{AppFolder}/KioskMode.exe"),
                    "-m:" + mode + " -tn:\"" + App.Current.OwnerCustomizations.AppName + "\" -tp:\"" + Process.GetCurrentProcess().MainModule.FileName + "\"")
                {
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                using (var process = Process.Start(start))
                {
                    process.WaitForExit();
                    return process.ExitCode == 0;
                }
            }
            catch (Exception ex)
            {
                ServiceLocator.Default.Resolve<ILogger>()?.Error(ex);
                return false;
            }
        });
    }
}
