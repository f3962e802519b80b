using System;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Input;

namespace DravoVo.Utils
{
    /// <summary>
    /// The Win32 calls the program makes on windows, the shell, input devices and the screen.
    /// </summary>
    public static class SystemUtils
    {
        public const int GWL_EXSTYLE = -20;
        public static readonly IntPtr HWND_TOP = IntPtr.Zero;
        public static readonly IntPtr HWND_BOTTOM = new IntPtr(1);

        public static class Base
        {
            public const int WS_EX_TOOLWINDOW = 0x00000080;
            public const int WM_WINDOWPOSCHANGING = 0x0046;
        }

        [Flags]
        public enum SetWindowPosFlags : uint
        {
            SWP_NOSIZE = 0x0001,
            SWP_NOMOVE = 0x0002,
            SWP_NOZORDER = 0x0004,
            SWP_NOREDRAW = 0x0008,
            SWP_NOACTIVATE = 0x0010,
            SWP_FRAMECHANGED = 0x0020,
            SWP_SHOWWINDOW = 0x0040,
            SWP_HIDEWINDOW = 0x0080,
            SWP_NOCOPYBITS = 0x0100,
            SWP_NOOWNERZORDER = 0x0200,
            SWP_NOSENDCHANGING = 0x0400,
        }

        public enum ShowWindowCommands
        {
            Hide = 0,
            Normal = 1,
            ShowMinimized = 2,
            Maximize = 3,
            ShowNoActivate = 4,
            Show = 5,
            Minimize = 6,
            ShowMinNoActive = 7,
            ShowNA = 8,
            Restore = 9,
        }

        [Flags]
        public enum TouchWindowFlag : uint
        {
            FineTouch = 0x1,
            WantPalm = 0x2,
        }

        public enum HIDUsagePage : ushort
        {
            Generic = 0x01,
            Digitizer = 0x0D,
        }

        public enum HIDUsage : ushort
        {
            Pointer = 0x01,
            Mouse = 0x02,
            Keyboard = 0x06,
        }

        [Flags]
        public enum RawInputDeviceFlags : uint
        {
            None = 0,
            Remove = 0x00000001,
            PageOnly = 0x00000020,
            InputSink = 0x00000100,
        }

        public enum RawInputType : uint
        {
            Mouse = 0,
            Keyboard = 1,
            HID = 2,
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct RAWINPUTDEVICE
        {
            public HIDUsagePage UsagePage;
            public HIDUsage Usage;
            public RawInputDeviceFlags Flags;
            public IntPtr WindowHandle;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct RAWINPUTHEADER
        {
            public RawInputType Type;
            public int Size;
            public IntPtr Device;
            public IntPtr wParam;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct RAWHID
        {
            public uint Size;
            public uint Count;
        }

        /// <summary>
        /// A raw input report: its header, then (for a HID device) the size and count of the reports
        /// that follow it in memory.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct RAWINPUT
        {
            public RAWINPUTHEADER header;
            public RAWHID hid;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct APPBARDATA
        {
            public uint cbSize;
            public IntPtr hWnd;
            public uint uCallbackMessage;
            public uint uEdge;
            public RECT rc;
            public int lParam;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct WINDOWPOS
        {
            public IntPtr hwnd;
            public IntPtr hwndInsertAfter;
            public int x;
            public int y;
            public int cx;
            public int cy;
            public SetWindowPosFlags flags;

            public static WINDOWPOS FromMessage(IntPtr lParam) => Marshal.PtrToStructure<WINDOWPOS>(lParam);

            public void UpdateMessage(IntPtr lParam) => Marshal.StructureToPtr(this, lParam, false);
        }

        public delegate bool EnumDelegate(IntPtr hWnd, IntPtr lParam);

        [DllImport("user32.dll")]
        public static extern bool EnableWindow(IntPtr hWnd, bool bEnable);

        [DllImport("kernel32.dll")]
        public static extern bool QueryPerformanceFrequency(ref long lpFrequency);

        [DllImport("kernel32.dll")]
        public static extern bool QueryPerformanceCounter(ref long lpPerformanceCount);

        [DllImport("user32.dll")]
        public static extern int SendMessage(int hWnd, uint Msg, uint wParam, uint lParam);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr FindWindowEx(IntPtr hwndParent, IntPtr hwndChildAfter, string lpszClass, string lpszWindow);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern int SystemParametersInfo(int uAction, int uParam, string lpvParam, int fuWinIni);

        [DllImport("user32.dll")]
        public static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        public static bool ShowWindow(IntPtr hWnd, ShowWindowCommands command) => ShowWindow(hWnd, (int)command);

        [DllImport("shell32.dll")]
        public static extern IntPtr SHAppBarMessage(uint dwMessage, ref APPBARDATA pData);

        [DllImport("gdi32.dll")]
        public static extern bool DeleteObject(int hObject);

        [DllImport("user32.dll")]
        public static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);

        public static bool SetWindowPos(IntPtr hWnd, int hWndInsertAfter, int X, int Y, int cx, int cy, int uFlags) =>
            SetWindowPos(hWnd, new IntPtr(hWndInsertAfter), X, Y, cx, cy, (uint)uFlags);

        public static bool SetWindowPos(IntPtr hWnd, int hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags) =>
            SetWindowPos(hWnd, new IntPtr(hWndInsertAfter), X, Y, cx, cy, uFlags);

        public static bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, int uFlags) =>
            SetWindowPos(hWnd, hWndInsertAfter, X, Y, cx, cy, (uint)uFlags);

        public static bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, SetWindowPosFlags uFlags) =>
            SetWindowPos(hWnd, hWndInsertAfter, X, Y, cx, cy, (uint)uFlags);

        [DllImport("user32.dll")]
        public static extern uint GetWindowLong(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll")]
        public static extern uint SetWindowLong(IntPtr hWnd, int nIndex, uint dwNewLong);

        [DllImport("user32.dll")]
        public static extern void keybd_event(byte bVk, byte bScan, uint dwFlags, UIntPtr dwExtraInfo);

        [DllImport("user32.dll")]
        public static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);

        /// <summary>
        /// The id of the process that owns the window.
        /// </summary>
        public static uint GetWindowThreadProcessId(IntPtr hWnd)
        {
            GetWindowThreadProcessId(hWnd, out uint processId);
            return processId;
        }

        [DllImport("user32.dll")]
        public static extern bool EnumDesktopWindows(IntPtr hDesktop, EnumDelegate lpEnumCallbackFunction, IntPtr lParam);

        [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "GetWindowText")]
        private static extern int GetWindowText(IntPtr hWnd, StringBuilder lpString, int nMaxCount);

        [DllImport("user32.dll")]
        private static extern int GetWindowTextLength(IntPtr hWnd);

        public static string GetWindowText(IntPtr hWnd)
        {
            var text = new StringBuilder(GetWindowTextLength(hWnd) + 1);
            GetWindowText(hWnd, text, text.Capacity);
            return text.ToString();
        }

        [DllImport("user32.dll")]
        public static extern bool UnregisterHotKey(IntPtr hWnd, int id);

        [DllImport("user32.dll")]
        public static extern bool RegisterTouchWindow(IntPtr hWnd, TouchWindowFlag ulFlags);

        [DllImport("user32.dll")]
        public static extern bool UnregisterTouchWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern bool EnableMouseInPointer(bool fEnable);

        [DllImport("user32.dll", EntryPoint = "RegisterRawInputDevices")]
        private static extern bool RegisterRawInputDevices(RAWINPUTDEVICE[] pRawInputDevices, int uiNumDevices, int cbSize);

        public static bool RegisterRawInputDevices(RAWINPUTDEVICE device) =>
            RegisterRawInputDevices(new[] { device }, 1, Marshal.SizeOf(typeof(RAWINPUTDEVICE)));

        [DllImport("user32.dll")]
        private static extern bool SetWindowFeedbackSetting(IntPtr hwnd, int feedback, uint flags, uint size, ref int configuration);

        /// <summary>
        /// Turns off the touch and pen feedback (contact points, taps, press and hold, gestures)
        /// that Windows draws over the window.
        /// </summary>
        public static void RemoveTouchFeedback(IntPtr hWnd)
        {
            // FEEDBACK_TOUCH_CONTACTVISUALIZATION (1) to FEEDBACK_GESTURE_PRESSANDTAP (11).
            for (int feedback = 1; feedback <= 11; feedback++)
            {
                int off = 0;
                SetWindowFeedbackSetting(hWnd, feedback, 0, sizeof(int), ref off);
            }
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern ushort GlobalAddAtom(string lpString);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern bool SetProp(IntPtr hWnd, string lpString, IntPtr hData);

        /// <summary>
        /// Turns the pen and touch press-and-hold (right click) of the window on or off.
        /// </summary>
        public static void TogglePressAndHold(IntPtr hWnd, bool enable)
        {
            const string tabletProperty = "MicrosoftTabletPenServiceProperty";
            GlobalAddAtom(tabletProperty);
            // TABLET_DISABLE_PRESSANDHOLD
            SetProp(hWnd, tabletProperty, new IntPtr(enable ? 0 : 0x00000001));
        }

        [DllImport("user32.dll")]
        private static extern bool GetCursorPos(out POINT lpPoint);

        /// <summary>
        /// The mouse position in the element's coordinates.
        /// </summary>
        public static System.Windows.Point GetCursorPos(System.Windows.Media.Visual element)
        {
            GetCursorPos(out POINT point);
            return element.PointFromScreen(new System.Windows.Point(point.X, point.Y));
        }

        /// <summary>
        /// The window that shows the desktop icons: under Progman, or under a WorkerW once a
        /// wallpaper slideshow has moved it there.
        /// </summary>
        public static IntPtr GetShellView()
        {
            var shellView = FindWindowEx(FindWindow("Progman", null), IntPtr.Zero, "SHELLDLL_DefView", null);
            var workerW = IntPtr.Zero;
            while (shellView == IntPtr.Zero && (workerW = FindWindowEx(IntPtr.Zero, workerW, "WorkerW", null)) != IntPtr.Zero)
                shellView = FindWindowEx(workerW, IntPtr.Zero, "SHELLDLL_DefView", null);
            return shellView;
        }

        /// <summary>
        /// The file name, without folder, of the program that owns the window; null if unknown.
        /// </summary>
        public static string GetProcessImageFileName(IntPtr hWnd)
        {
            var path = GetExePathFromProcessId((int)GetWindowThreadProcessId(hWnd));
            return path == null ? null : System.IO.Path.GetFileName(path);
        }

        /// <summary>
        /// The full path of the process's program; null when the process can't be read.
        /// </summary>
        public static string GetExePathFromProcessId(int processId)
        {
            try
            {
                using (var process = Process.GetProcessById(processId))
                    return process.MainModule?.FileName;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The computer's description or, without one, its name, as SOLRITRA Core reads it.
        /// </summary>
        public static string GetMachineComputerDescriptionOrName() => SOLRITRA.Core.NetworkUtils.GetMachineComputerDescriptionOrName();

        /// <summary>
        /// A copy of a rectangle of the screen, in pixels.
        /// </summary>
        public static Bitmap CaptureScreen(int x, int y, int width, int height)
        {
            var bitmap = new Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (var graphics = Graphics.FromImage(bitmap))
                graphics.CopyFromScreen(x, y, 0, 0, new System.Drawing.Size(width, height), CopyPixelOperation.SourceCopy);
            return bitmap;
        }

        /// <summary>
        /// Removes WPF's tablet (stylus) support so that touch reaches the window as raw pointer
        /// input: each tablet device is removed through WPF's stylus logic.
        /// </summary>
        public static void DisableWPFTabletSupport()
        {
            var devices = Tablet.TabletDevices;
            if (devices.Count == 0)
                return;

            var inputManagerType = typeof(InputManager);
            var stylusLogic = inputManagerType.InvokeMember("StylusLogic",
                System.Reflection.BindingFlags.GetProperty | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic,
                null, InputManager.Current, null);
            if (stylusLogic == null)
                return;

            var stylusLogicType = stylusLogic.GetType();
            while (devices.Count > 0)
            {
                stylusLogicType.InvokeMember("OnTabletRemoved",
                    System.Reflection.BindingFlags.InvokeMethod | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic,
                    null, stylusLogic, new object[] { (uint)0 });
            }
        }
    }
}
