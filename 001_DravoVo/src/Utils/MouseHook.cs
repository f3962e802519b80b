using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;

namespace DravoVo.Utils
{
    /// <summary>
    /// Where the mouse is on the screen, in pixels, when the hook saw it.
    /// </summary>
    public class HookMouseEvent : EventArgs
    {
        public HookMouseEvent(Point point) => Point = point;

        public Point Point { get; }
    }

    /// <summary>
    /// A system-wide (low-level) mouse hook: MouseDown and MouseMove are raised for the mouse
    /// anywhere on the screen while it is started, on the thread that started it.
    /// </summary>
    public class MouseHook : IDisposable
    {
        private const int WH_MOUSE_LL = 14;
        private const int WM_MOUSEMOVE = 0x0200;
        private const int WM_LBUTTONDOWN = 0x0201;
        private const int WM_RBUTTONDOWN = 0x0204;
        private const int WM_MBUTTONDOWN = 0x0207;

        private delegate IntPtr HookProcedure(int code, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr SetWindowsHookEx(int hookType, HookProcedure callback, IntPtr hMod, uint dwThreadId);

        [DllImport("user32.dll")]
        private static extern bool UnhookWindowsHookEx(IntPtr hhk);

        [DllImport("user32.dll")]
        private static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr GetModuleHandle(string lpModuleName);

        private readonly HookProcedure procedure;
        private IntPtr hook;

        public MouseHook() => procedure = OnHook;

        public event EventHandler<HookMouseEvent> MouseDown;

        public event EventHandler<HookMouseEvent> MouseMove;

        public void Start()
        {
            if (hook != IntPtr.Zero)
                return;
            using (var module = Process.GetCurrentProcess().MainModule)
                hook = SetWindowsHookEx(WH_MOUSE_LL, procedure, GetModuleHandle(module.ModuleName), 0);
        }

        public void Dispose()
        {
            if (hook != IntPtr.Zero)
                UnhookWindowsHookEx(hook);
            hook = IntPtr.Zero;
        }

        private IntPtr OnHook(int code, IntPtr wParam, IntPtr lParam)
        {
            if (code >= 0)
            {
                // MSLLHOOKSTRUCT starts with the point in screen coordinates.
                var point = Marshal.PtrToStructure<POINT>(lParam);
                var args = new HookMouseEvent(new Point(point.X, point.Y));
                var message = wParam.ToInt32();
                if (message == WM_MOUSEMOVE)
                    MouseMove?.Invoke(this, args);
                else if (message == WM_LBUTTONDOWN || message == WM_RBUTTONDOWN || message == WM_MBUTTONDOWN)
                    MouseDown?.Invoke(this, args);
            }
            return CallNextHookEx(hook, code, wParam, lParam);
        }
    }
}
