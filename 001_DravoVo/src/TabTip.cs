using System;
using System.Diagnostics;
using System.IO;
using DravoVo.Utils;

namespace DravoVo
{
    /// <summary>
    /// The Windows touch keyboard (TabTip): Open shows it, Close hides it.
    /// </summary>
    public static class TabTip
    {
        private const int WM_SYSCOMMAND = 0x0112;
        private const int SC_CLOSE = 0xF060;

        public static void Open()
        {
            try
            {
                var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles), @"microsoft shared\ink\TabTip.exe");
                if (File.Exists(path))
                    Process.Start(path);
            }
            catch (Exception ex)
            {
                ServiceLocator.Default.Resolve<ILogger>()?.Error(ex);
            }
        }

        public static void Close()
        {
            var window = SystemUtils.FindWindow("IPTip_Main_Window", null);
            if (window != IntPtr.Zero)
                SystemUtils.SendMessage((int)window, WM_SYSCOMMAND, SC_CLOSE, 0);
        }
    }
}
