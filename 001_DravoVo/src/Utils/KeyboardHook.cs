using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace DravoVo.Utils
{
    /// <summary>
    /// A key pressed anywhere on the system, with the modifier keys held; setting Handled keeps
    /// the key from the other programs.
    /// </summary>
    public class KeyEventArgsEx : KeyEventArgs
    {
        public KeyEventArgsEx(Keys keyData) : base(keyData) { }
    }

    /// <summary>
    /// A system-wide (low-level) keyboard hook: KeyEvent is raised for each key pressed while it
    /// is started, on the thread that started it.
    /// </summary>
    public class KeyboardHook : IDisposable
    {
        private const int WH_KEYBOARD_LL = 13;
        private const int WM_KEYDOWN = 0x0100;
        private const int WM_SYSKEYDOWN = 0x0104;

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

        public KeyboardHook() => procedure = OnHook;

        public event KeyEventHandlerEx KeyEvent;

        /// <summary>
        /// KeyEvent under the name the layer window subscribes with.
        /// </summary>
        public event KeyEventHandlerEx OnKeyboardSequence
        {
            add => KeyEvent += value;
            remove => KeyEvent -= value;
        }

        public void Start()
        {
            if (hook != IntPtr.Zero)
                return;
            using (var module = Process.GetCurrentProcess().MainModule)
                hook = SetWindowsHookEx(WH_KEYBOARD_LL, procedure, GetModuleHandle(module.ModuleName), 0);
        }

        public void Dispose()
        {
            if (hook != IntPtr.Zero)
                UnhookWindowsHookEx(hook);
            hook = IntPtr.Zero;
        }

        private IntPtr OnHook(int code, IntPtr wParam, IntPtr lParam)
        {
            if (code >= 0 && (wParam == (IntPtr)WM_KEYDOWN || wParam == (IntPtr)WM_SYSKEYDOWN))
            {
                var args = new KeyEventArgsEx((Keys)Marshal.ReadInt32(lParam) | Control.ModifierKeys);
                KeyEvent?.Invoke(this, args);
                if (args.Handled)
                    return (IntPtr)1;
            }
            return CallNextHookEx(hook, code, wParam, lParam);
        }
    }
}
