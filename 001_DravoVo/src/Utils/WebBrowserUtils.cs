using System;
using System.IO;
using CefSharp;

namespace DravoVo.Utils
{
    public class WebBrowserUtils
    {
        /// <summary>
        /// Callers cannot await this async void method, so every error, including one thrown after
        /// the await, must be caught inside it.
        /// </summary>
        public static async void ClearCefCookies()
        {
            try
            {
                // The global cookie manager is only requested once Cef has been initialized.
                if (Cef.IsInitialized)
                {
                    await Cef.GetGlobalCookieManager().DeleteCookiesAsync();
                }
            }
            catch (Exception e)
            {
                ServiceLocator.Default.Resolve<ILogger>()?.Error(e);
            }
        }

        public static void ClearChromeHistory()
        {
            try
            {
                // Chrome is closed first because it holds its cookie, history and cache files
                // open, so deleting them while it runs would fail.
                Utils.EndProcessTree("Chrome.exe");

                ClearHistoryFromPath(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\Google\Chrome\User Data\Default");
                // This covers the older profile layout; a path that does not exist is skipped.
                ClearHistoryFromPath(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + @"\Local Settings\Application Data\Google\Chrome\User Data\Default");
            }
            catch (Exception e)
            {
                ServiceLocator.Default.Resolve<ILogger>()?.Error(e);
            }
        }


        static void ClearHistoryFromPath(string chromeDataDir)
        {
            string[] dirpaths;

            if (!Directory.Exists(chromeDataDir))
            {
                return;
            }

            // Only the contents of these folders are removed; the folders themselves stay.
            dirpaths = new string[] { "Cache", "GPUCache", "IndexedDB" };

            // Cache
            foreach (var opath in dirpaths)
            {
                var fullpath = Path.Combine(chromeDataDir, opath);

                if (Directory.Exists(fullpath))
                {
                    foreach (var enpath in Directory.EnumerateFiles(fullpath, "*.*"))
                    {
                        FileUtils.TryDelete(enpath);
                    }

                    foreach (var enpath in Directory.EnumerateDirectories(fullpath, "*.*"))
                    {
                        FileUtils.TryDelete(enpath);
                    }
                }
            }

            // Database files
            foreach (var enpath in Directory.EnumerateFiles(chromeDataDir, "*Cookies*.*"))
            {
                FileUtils.TryDelete(enpath);
            }

            foreach (var enpath in Directory.EnumerateFiles(chromeDataDir, "*History*.*"))
            {
                FileUtils.TryDelete(enpath);
            }
        }
    }
}
