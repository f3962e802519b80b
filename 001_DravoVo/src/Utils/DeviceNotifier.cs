using System;
using System.Windows.Forms;

namespace DravoVo.Utils
{
    /// <summary>
    /// A hidden window that receives the system's device-change notifications and the messages a
    /// device driver posts to its handle, and hands each one on through DeviceNotify.
    /// </summary>
    public class DeviceNotifier : NativeWindow, IDisposable
    {
        /// <summary>
        /// Raised for every message the window receives.
        /// </summary>
        public event DeviceNotifyDelegate DeviceNotify;

        /// <summary>
        /// Creates the window on the calling thread, whose message loop then delivers its messages.
        /// </summary>
        public DeviceNotifier()
        {
            this.CreateHandle(new CreateParams());
        }

        protected override void WndProc(ref Message m)
        {
            this.DeviceNotify?.Invoke(m);

            base.WndProc(ref m);
        }

        public void Dispose()
        {
            this.DestroyHandle();
        }
    }
}
