using System;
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
    /// A system-wide mouse hook: MouseDown and MouseMove are raised for the mouse anywhere on the
    /// screen while it is started.
    /// </summary>
    public class MouseHook : LowLevelHook
    {
        private const int WM_MOUSEMOVE = 0x0200;
        private const int WM_LBUTTONDOWN = 0x0201;
        private const int WM_RBUTTONDOWN = 0x0204;
        private const int WM_MBUTTONDOWN = 0x0207;

        public MouseHook() : base(14) { }

        public event EventHandler<HookMouseEvent> MouseDown;

        public event EventHandler<HookMouseEvent> MouseMove;

        protected override bool OnHook(int message, IntPtr lParam)
        {
            // MSLLHOOKSTRUCT starts with the point in screen coordinates.
            var point = Marshal.PtrToStructure<POINT>(lParam);
            var args = new HookMouseEvent(new Point(point.X, point.Y));
            if (message == WM_MOUSEMOVE)
                MouseMove?.Invoke(this, args);
            else if (message == WM_LBUTTONDOWN || message == WM_RBUTTONDOWN || message == WM_MBUTTONDOWN)
                MouseDown?.Invoke(this, args);
            return false;
        }
    }
}
