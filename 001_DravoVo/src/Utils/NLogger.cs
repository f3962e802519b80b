using NLog;

namespace DravoVo.Utils
{
    /// <summary>
    /// The default logger that LayerWindow's ALT+L switch brings back after the log window
    /// (ConsoleLogger): each entry goes to NLog, under the program's NLog configuration, at its
    /// level, its arguments written after the message as JSON.
    /// </summary>
    public class NLogger : Logger
    {
        static readonly NLog.Logger log = LogManager.GetLogger("DravoVo");

        public override void AddLogEntry(LogEntry logEntry)
        {
            LogLevel level;
            switch (logEntry.Type)
            {
                case LoggerType.Trace: level = LogLevel.Trace; break;
                case LoggerType.Info: level = LogLevel.Info; break;
                case LoggerType.Warn: level = LogLevel.Warn; break;
                case LoggerType.Error: level = LogLevel.Error; break;
                default: level = LogLevel.Fatal; break;
            }
            var args = logEntry.StringArgs;
            log.Log(level, args == null ? logEntry.Message : logEntry.Message + " " + args);
        }

        public override void Flush()
        {
            LogManager.Flush();
        }
    }
}
