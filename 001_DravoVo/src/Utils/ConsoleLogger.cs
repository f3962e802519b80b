/*
 * Shows log entries in a LoggerWindow, doing all window work on the WPF UI dispatcher; the window
 * sits in a static field, so all instances share the latest one.
 */
using System;
using System.Windows;
using System.Linq;

namespace DravoVo.Utils {
  public class ConsoleLogger : Logger, IDisposable  {
    private static LoggerWindow loggerWindow = null;

    public ConsoleLogger() {
      Application.Current.Dispatcher.Invoke(() => {
        loggerWindow = new LoggerWindow();

        // The owner is the first visible LayerWindow, or null if none is open.
        loggerWindow.Owner =
          Application.Current.Windows.Cast<Window>()
            .Where(win => win is LayerWindow && win.IsVisible)
            .Select(win => (LayerWindow)win)
            .FirstOrDefault();
        loggerWindow.Show();

      });
    }

    public override void AddLogEntry(LogEntry logEntry) {
      // InvokeAsync doesn't block the caller; the null check runs later on the UI thread, so
      // entries queued after Dispose are dropped.
      Application.Current.Dispatcher.InvokeAsync(() => {
        if (loggerWindow != null) {
          loggerWindow.AddLogEntry(logEntry);
        }
      });
    }

    public void Dispose() {
      Application.Current.Dispatcher.Invoke(() => {
        if (loggerWindow == null) return;
        loggerWindow.RemoveEventHandler("Unloaded", null);
        loggerWindow.TryClose();
        loggerWindow = null;
      });
    }

    /// <summary>
    /// Entries go straight to the window, so nothing is buffered here.
    /// </summary>
    public override void Flush() {
    }
  }
}
