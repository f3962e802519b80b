using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace DravoVo.Utils
{
    public class WindowsHook : IDisposable
    {
        #region Events

        #region WindowCreated

        /// <summary>
        /// Fires when a top-level, unowned window is created 
        /// and probably visible. 
        /// (Corresponds to Shell's HSHELL_WINDOWCREATED).
        /// </summary>
        public event EventHandler<WindowEventArgs>? WindowCreated;

        #endregion

        #region WindowActivated

        /// <summary>
        /// Fires when the top-level, unowned window that should be 
        /// displayed in the Alt-Tab list has been activated.
        /// (Corresponds to Shell's HSHELL_WINDOWACTIVATED 
        /// and HSHELL_RUDEAPPACTIVATED).
        /// </summary>
        public event EventHandler<WindowEventArgs>? WindowActivated;

        #endregion

        #region WindowRedraw

        /// <summary>
        /// Fires when a top-level unowned window’s 
        /// caption bar or icon has changed and 
        /// it must be redrawn, and also after a window 
        /// has been created or activated.
        /// (Corresponds to Shell's HSHELL_REDRAW).
        /// </summary>
        public event EventHandler<WindowEventArgs>? WindowRedraw;

        #endregion

        #region WindowMessage

        /// <summary>
        /// Fires for every shell notification message 
        /// received by the WindowProc callback.
        /// </summary>
        public event EventHandler<WindowMessageEventArgs>? WindowMessage;

        #endregion

        #region WindowDestroyed

        /// <summary>
        /// Fires when a top-level window or windows button 
        /// is about to be removed from the screen.
        /// (Corresponds to Shell's HSHELL_WINDOWDESTROYED).
        /// </summary>
        public event EventHandler<WindowEventArgs>? WindowDestroyed;

        #endregion

        #region WindowRectChanged

        /// <summary>
        /// Fires when windows changed its rect.
        /// (Corresponds to Shell's HSHELL_GETMINRECT).
        /// </summary>
        public event EventHandler<WindowEventArgs>? WindowRectChanged;

        #endregion

        #endregion

        #region Properties

        public nint Handler => _handler;

        #endregion
        #region Data Members

        private bool _disposed;
        private IntPtr _handler;
        private int uMsgNotify;
        private HwndSourceHook hookDelegate;

        #endregion

        #region SDK
        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Ansi)]
        public static extern int RegisterWindowMessage(string lpString);

        [DllImport("user32", SetLastError = true, CharSet = CharSet.Ansi)]
        public static extern int RegisterShellHookWindow(IntPtr hWnd);
        [DllImport("user32", SetLastError = true, CharSet = CharSet.Ansi)]
        public static extern bool DeregisterShellHookWindow(IntPtr hWnd);
        #endregion

        #region Constructor

        public WindowsHook()
        {
            // Invoke blocks until the lambda has run, so _handler is set before Initialize reads
            // it.
            Application.Current.Dispatcher.Invoke(() =>
            {
                // OrderBy puts false before true, so this picks a window that is inactive and then
                // invisible ahead of active or visible ones. If no window exists, _handler stays
                // zero. Windows that have no handle yet are skipped.
                var baseMainWindow = Application.Current?.Windows.OfType<Window>()
                    .Where(x => new WindowInteropHelper(x).Handle != IntPtr.Zero)
                    .OrderBy(x => x.IsActive).ThenBy(x => x.IsVisible).FirstOrDefault();
                if (baseMainWindow != null)
                    _handler = new WindowInteropHelper(baseMainWindow).Handle;
            });
            // Initialize runs on the calling thread, not through the dispatcher, so
            // HwndSource.FromHwnd is called from whichever thread built this object.
            Initialize();
        }

        /// <summary>
        /// The handle must belong to a window with a WPF HwndSource, because Initialize hooks into
        /// that source.
        /// </summary>
        public WindowsHook(IntPtr handler)
        {
            _handler = handler;

            Initialize();
        }

        /// <summary>
        /// The order matters: uMsgNotify must be set before the hook is added, or early messages
        /// would be compared against zero. hookDelegate is kept in a field so the same instance can
        /// later be passed to RemoveHook.
        /// </summary>
        protected void Initialize()
        {
            //Register the Shell notifications for this window
            RegisterShellHookWindow(_handler);

            //Register the Shell notification message
            uMsgNotify = RegisterWindowMessage("SHELLHOOK");

            //Allocate a HwndSourceHook for our WindowProc method
            hookDelegate = new HwndSourceHook(WindowProc);

            //Add our WindowProc to the HwndSource on our 
            //window's Handle.
            var win = HwndSource.FromHwnd(_handler);
            // FromHwnd returns null for a zero handle or one with no HwndSource, in which case
            // this throws.
            win.AddHook(hookDelegate);
        }

        #endregion

        #region IDisposable Members

        /// <summary>
        /// Dispose the object.
        /// </summary>
        public void Dispose()
        {
            //See if Dispose has already been called.
            if (!_disposed)
            {
                //Set the flag indicating that this 
                //method has been called.
                _disposed = true;
                // Skipped for a zero handle, matching the case where no window was found in the
                // parameterless constructor.
                if (_handler != IntPtr.Zero)
                {
                    // Removes the hook before deregistering the shell hook window.
                    HwndSource.FromHwnd(_handler)?.RemoveHook(hookDelegate);
                    DeregisterShellHookWindow(_handler);
                }
            }
        }

        #endregion

        #region Virtual Methods

        /// <summary>
        /// Virtual WinMain WindowProc.  This method can be 
        /// overrided in a derived Window or HwndHost.
        /// </summary>
        /// <param name="hWnd">Window handle.</param>
        /// <param name="msg">Windows message ID.</param>
        /// <param name="wparam">Parameter of the Windows message.</param>
        /// <param name="lparam">Parameter of the Windows message.</param>
        /// <param name="handled">True if the message has been handled  
        /// and false otherwise.</param>
        /// <returns>Always IntPtr.Zero.</returns>
        /// <remarks>You must override this method if you want to 
        /// handle a specific Windows messages.</remarks>
        protected virtual IntPtr WindowProc(
              IntPtr hWnd,
              int msg,
              IntPtr wparam,
              IntPtr lparam,
              ref bool handled)
        {
            // Guards against notifications already queued before Dispose removed the hook.
            if (_disposed) return IntPtr.Zero;

            // uMsgNotify is assigned at runtime by RegisterWindowMessage, so it cannot be a case
            // label and is compared here first. Other messages on the same window fall through
            // with handled left false.
            if (msg == uMsgNotify)
            {
                switch ((int)wparam)
                {
                    // A creation also raises WindowRedraw, after WindowCreated, matching the
                    // WindowRedraw summary.
                    case (int)ShellMessage.HSHELL_WINDOWCREATED:
                        WindowCreated?.Invoke(this,
                           new WindowEventArgs(lparam));
                        WindowRedraw?.Invoke(this,
                           new WindowEventArgs(lparam));
                        break;

                    case (int)ShellMessage.HSHELL_WINDOWDESTROYED:
                        WindowDestroyed?.Invoke(this,
                           new WindowEventArgs(lparam));
                        break;

                    case (int)ShellMessage.HSHELL_WINDOWACTIVATED:
                    // HSHELL_RUDEAPPACTIVATED shares the handling of HSHELL_WINDOWACTIVATED, so
                    // subscribers cannot tell the two apart.
                    case (int)ShellMessage.HSHELL_RUDEAPPACTIVATED:
                        WindowActivated?.Invoke(this,
                           new WindowEventArgs(lparam));
                        WindowRedraw?.Invoke(this,
                           new WindowEventArgs(lparam));
                        break;

                    case (int)ShellMessage.HSHELL_REDRAW:
                        WindowRedraw?.Invoke(this,
                           new WindowEventArgs(lparam));
                        break;
                    // Only for HSHELL_GETMINRECT is lparam a pointer to a SHELLHOOKINFO rather
                    // than a window handle, so it is marshalled and its hwnd is passed on instead
                    // of lparam.
                    case (int)ShellMessage.HSHELL_GETMINRECT:
                        var shellInfo =
                           (SHELLHOOKINFO)Marshal.PtrToStructure(
                              lparam,
                              typeof(SHELLHOOKINFO));

                        WindowRectChanged?.Invoke(this,
                            new WindowEventArgs(shellInfo.hwnd));
                        break;
                }
                // Raised for every SHELLHOOK notification, including codes with no case above.
                // Both values are cast to int, so on a 64-bit process the upper half of a handle
                // in lparam is dropped.
                WindowMessage?.Invoke(this,
                    new WindowMessageEventArgs((int)lparam, (int)wparam));
            }
            return IntPtr.Zero;
        }

        #endregion

        #region ShellMessage enumeration

        /// <summary>
        /// Values are the Win32 HSHELL_* codes. The two above 32768 have the HSHELL_HIGHBIT flag
        /// (0x8000) set: 32772 is 0x8000 | 4 and 32774 is 0x8000 | 6.
        /// </summary>
        private enum ShellMessage
        {
            HSHELL_WINDOWCREATED = 1,
            HSHELL_WINDOWDESTROYED = 2,
            HSHELL_ACTIVATESHELLWINDOW = 3,
            HSHELL_WINDOWACTIVATED = 4,
            HSHELL_GETMINRECT = 5,
            HSHELL_REDRAW = 6,
            HSHELL_TASKMAN = 7,
            HSHELL_LANGUAGE = 8,
            HSHELL_SYSMENU = 9,
            HSHELL_ENDTASK = 10,
            HSHELL_ACCESSIBILITYSTATE = 11,
            HSHELL_APPCOMMAND = 12,
            HSHELL_WINDOWREPLACED = 13,
            HSHELL_WINDOWREPLACING = 14,
            HSHELL_RUDEAPPACTIVATED = 32772,
            HSHELL_FLASH = 32774
        }

        #endregion

        #region SHELLHOOKINFO structure

        /// <summary>
        /// Field order and types must match the native SHELLHOOKINFO layout, a window handle
        /// followed by a RECT, for PtrToStructure to read it correctly.
        /// </summary>
        private struct SHELLHOOKINFO
        {
            public IntPtr hwnd;
            public RECT rc;
        }

        #endregion
    }

    public class WindowEventArgs : EventArgs
    {
        private readonly IntPtr _handler;

        public IntPtr Handler => _handler;

        public WindowEventArgs(IntPtr handler)
        {
            _handler = handler;
        }
    }

    /// <summary>
    /// Derives from nothing, so it does not satisfy the EventArgs constraint that
    /// EventHandler&lt;T&gt; has on .NET Framework.
    /// </summary>
    public class WindowMessageEventArgs
    {
        private readonly int _lParam;
        private readonly int _wParam;

        public WindowMessageEventArgs(int lParam, int wParam)
        {
            _lParam = lParam;
            _wParam = wParam;
        }

        public int LParam => _lParam;
        public int WParam => _wParam;
    }
}
