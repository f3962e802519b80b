using System.Windows;
using System.Windows.Controls;
using DravoVo.Utils;

namespace DravoVo
{
    /// <summary>
    /// The log viewer that ConsoleLogger opens over the LayerWindow (its ALT+L logger switch):
    /// each entry the program logs shows as one line (time, level, message and arguments), the
    /// newest last. Closing it through the switch brings back the NLog logger.
    /// </summary>
    public class LoggerWindow : Window
    {
        readonly ListBox entries = new ListBox();

        public LoggerWindow()
        {
            Title = "Log";
            Width = 640;
            Height = 400;
            ShowInTaskbar = false;
            Content = entries;
        }

        public void AddLogEntry(LogEntry logEntry)
        {
            if (logEntry == null)
                return;
            var line = $"{logEntry.Date:HH:mm:ss.fff} {logEntry.Type} {logEntry.Message} {logEntry.StringArgs}".TrimEnd();
            entries.Items.Add(line);
            entries.ScrollIntoView(line);
        }
    }
}
