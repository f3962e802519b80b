using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace DravoVo.Utils
{
    /// <summary>
    /// A system-wide (low-level) Windows hook, set by Start on the thread that starts it and
    /// removed by Dispose; a subclass reads each event in OnHook.
    /// </summary>
    public abstract class LowLevelHook : IDisposable
    {
        private delegate IntPtr HookProcedure(int code, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr SetWindowsHookEx(int hookType, HookProcedure callback, IntPtr hMod, uint dwThreadId);

        [DllImport("user32.dll")]
        private static extern bool UnhookWindowsHookEx(IntPtr hhk);

        [DllImport("user32.dll")]
        private static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr GetModuleHandle(string lpModuleName);

        private readonly int hookType;
        private readonly HookProcedure procedure;
        private IntPtr hook;

        protected LowLevelHook(int hookType)
        {
            this.hookType = hookType;
            procedure = (code, wParam, lParam) =>
                code >= 0 && OnHook(wParam.ToInt32(), lParam) ? (IntPtr)1 : CallNextHookEx(hook, code, wParam, lParam);
        }

        public void Start()
        {
            if (hook != IntPtr.Zero)
                return;
            using (var module = Process.GetCurrentProcess().MainModule)
                hook = SetWindowsHookEx(hookType, procedure, GetModuleHandle(module.ModuleName), 0);
        }

        public void Dispose()
        {
            if (hook != IntPtr.Zero)
                UnhookWindowsHookEx(hook);
            hook = IntPtr.Zero;
        }

        /// <summary>
        /// Reads one event; true keeps it from the other programs.
        /// </summary>
        protected abstract bool OnHook(int message, IntPtr lParam);
    }
}
