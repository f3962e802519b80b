using DravoVo.Utils;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Runtime.CompilerServices;

namespace DravoVo
{
    public partial class LayerWindow : BaseWindow
    {
        #region Other

#if OTHER_VERSION // rests on an obfuscated process lookup that exists nowhere; nothing calls it (README)
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void RestoreSkypeWindows()
        {
            // Win32 ShowWindow command that restores a minimized or maximized window to its normal
            // size and position.
            const int SW_RESTORE = 9;

            // Filled synchronously by the callback below, so it holds every desktop window once
            // EnumDesktopWindows returns.
            List<IntPtr> hWndList = new List<IntPtr>();

            // Enumerate all the desktop windows
            SystemUtils.EnumDelegate enumFunc = new SystemUtils.EnumDelegate(delegate (IntPtr iHWnd, IntPtr iHWndList)
            {
                // Returning true keeps the enumeration going until every window has been visited.
                hWndList.Add(iHWnd);
                return true;
            });

            // If enumeration fails nothing is restored, even when some handles were already
            // collected.
            if (!SystemUtils.EnumDesktopWindows(IntPtr.Zero, enumFunc, IntPtr.Zero))
                return;

            foreach (IntPtr handleWindow in hWndList)
            {
                // Get the process of the window
                uint process = hN13UsMm0jVIq0umGfh(handleWindow);

                // Skip the windows of the current process
                if (currProcessID == process)
                    continue;

                // A process that has exited between enumeration and this call is skipped.
                Process skype;
                try { skype = Process.GetProcessById((int)process); }
                catch (ArgumentException) { continue; }

                // Get the title & path of the window
                string windowTitle = SystemUtils.GetWindowText(handleWindow);
                string processPath = SystemUtils.GetExePathFromProcessId((int)process);

                // The logger is resolved again for every window, and a null logger simply skips
                // tracing.
                ILogger log = ServiceLocator.Default.Resolve<ILogger>();
                if (log != null)
                    log.Trace("[Handler]: " + handleWindow.ToString() + System.Environment.NewLine + "[ProcessName]: " + skype?.ProcessName + System.Environment.NewLine + "[Title]: " + windowTitle + System.Environment.NewLine + "[Path]: " + processPath);

                // Check if the current window is Skype
                if (!(new[] { "skype", "lync" }.Contains(skype.ProcessName.ToLower())))
                    continue;

                // Only windows whose process name is skype or lync, in any case, reach this point
                // and get logged at Info level.
                ILogger log1 = ServiceLocator.Default.Resolve<ILogger>();
                if (log1 != null)
                    log1.Info("[Skype Handler]: " + handleWindow.ToString() + System.Environment.NewLine + "[Skype ProcessName]: " + skype?.ProcessName);

                // Restore Skype's app window
                SystemUtils.ShowWindow(handleWindow, SW_RESTORE);

                // Bring Skype's app to the foreground
                SystemUtils.SetForegroundWindow(handleWindow);
            }
        }
#endif

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ApplyDefaultDrawingAttributes(System.Windows.Ink.Stroke str)
        {
            // Takes a copy of the canvas's default attributes, so later size changes to the
            // defaults do not reach this stroke.
            str.DrawingAttributes = inkCanvas.DefaultDrawingAttributes.Clone();
        }
        #endregion

        [MethodImpl(MethodImplOptions.NoInlining)]
        void SliderSize_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Posted at Background priority so the resize runs after pending input and rendering,
            // not inside the slider's own change notification.
            this.Dispatcher.InvokeAsync(delegate ()
            {
                UpdateStrokeSize();
            }, System.Windows.Threading.DispatcherPriority.Background);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void UpdateStrokeSize()
        {
            // Marker mode halves the width, so a slider value of 10 gives a 5 by 5 marker and a 10
            // by 10 pen.
            if (ApplicationManager.Default.DrawingMode == DrawingMode.Marker)
            {
                inkCanvas.DefaultDrawingAttributes.Width = inkCanvas.DefaultDrawingAttributes.Height = 0.5 * SliderSize.Value;
            }
            else
            {
                inkCanvas.DefaultDrawingAttributes.Width = inkCanvas.DefaultDrawingAttributes.Height = 1 * SliderSize.Value;
            }
            // Runs after the size change so the cursor matches the new stroke dimensions.
            UpdateDrawCursor();
        }
    }
}
