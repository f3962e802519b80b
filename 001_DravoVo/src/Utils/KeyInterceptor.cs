/*
 * Imports for a Windows hook: SetWindowsHookEx installs it, CallNextHookEx passes each event on,
 * and UnhookWindowsHookEx removes it.
 */
namespace DravoVo.Utils
{
    using System;
    using System.Runtime.InteropServices;
    using System.Windows.Interop;

    public static class KeyInterceptor
    {
        /// <summary>
        /// Handle returned by SetWindowsHookEx; the same value goes to CallNextHookEx and
        /// UnhookWindowsHookEx.
        /// </summary>
        private static IntPtr keyhook;

        [DllImport("user32.dll")]
        static extern IntPtr SetWindowsHookEx(int hookType, KeyboardHookProcedure callback, IntPtr hMod, uint dwThreadId);

        [DllImport("user32.dll")]
        static extern bool UnhookWindowsHookEx(IntPtr hhk);

        [DllImport("user32.dll")]
        static extern int CallNextHookEx(IntPtr hhk, int nCode, int wParam, IntPtr lParam);

        [DllImport("kernel32.dll")]
        static extern IntPtr GetModuleHandle(string lpModuleName);

        /// <summary>
        /// A delegate passed to SetWindowsHookEx must stay referenced while the hook is installed,
        /// or garbage collection can free it.
        /// </summary>
        private delegate IntPtr KeyboardHookProcedure(int code, IntPtr wParam, IntPtr lParam);
    }
}
