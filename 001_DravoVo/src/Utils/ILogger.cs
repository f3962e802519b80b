/*
 * Logging contract with one method per severity, each taking optional key/value context, plus
 * direct entry submission and Flush to write out cached data.
 */
namespace DravoVo.Utils
{
    using System;
    using System.Collections.Generic;

    public interface ILogger
    {
        void Error(Exception ex, params KeyValuePair<string, object>[] args);
        void Fatal(Exception ex, params KeyValuePair<string, object>[] args);
        void Info(string message, params KeyValuePair<string, object>[] args);
        void Warn(string message, params KeyValuePair<string, object>[] args);
        void Trace(string message, params KeyValuePair<string, object>[] args);

        void AddLogEntry(LogEntry logEntry);

        /// <summary>
        /// Flushes all cached Log data to its log destination (database or file)
        /// </summary>
        void Flush();
    }

    /// <summary>
    /// A coarser category, carried for example by the LogMessage event of ILMarker.
    /// </summary>
    public enum LogType
    {
        None,
        Info,
        Alert,
        Error
    }

    /// <summary>
    /// The numbers skip 1, so Trace is 0 and Info is 2. Numeric comparison still orders Trace &lt;
    /// Info &lt; Warn &lt; Error &lt; Fatal.
    /// </summary>
    public enum LoggerType
    {
        Trace = 0,
        Info = 2,
        Warn = 3,
        Error = 4,
        Fatal = 5
    }
}
