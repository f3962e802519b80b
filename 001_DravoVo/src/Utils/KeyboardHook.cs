using System;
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
    /// A system-wide keyboard hook: KeyEvent is raised for each key pressed while it is started.
    /// </summary>
    public class KeyboardHook : LowLevelHook
    {
        private const int WM_KEYDOWN = 0x0100;
        private const int WM_SYSKEYDOWN = 0x0104;

        public KeyboardHook() : base(13) { }

        public event KeyEventHandlerEx KeyEvent;

        /// <summary>
        /// KeyEvent under the name the layer window subscribes with.
        /// </summary>
        public event KeyEventHandlerEx OnKeyboardSequence
        {
            add => KeyEvent += value;
            remove => KeyEvent -= value;
        }

        protected override bool OnHook(int message, IntPtr lParam)
        {
            if (message != WM_KEYDOWN && message != WM_SYSKEYDOWN)
                return false;

            var args = new KeyEventArgsEx((Keys)Marshal.ReadInt32(lParam) | Control.ModifierKeys);
            KeyEvent?.Invoke(this, args);
            return args.Handled;
        }
    }
}
