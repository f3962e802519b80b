/*
 * Builds a log record for each severity and hands it to a subclass through AddLogEntry, which
 * decides where records go. Trace, Info and Warn drop blank or whitespace-only messages. Error and
 * Fatal drop null exceptions, use the exception's message as the text, and add its stack trace as
 * an extra argument.
 */
using System;
using System.Collections.Generic;

namespace DravoVo.Utils
{
    public abstract class Logger : ILogger
    {
        /// <summary>
        /// Receives every record built below; this class keeps no records itself.
        /// </summary>
        public abstract void AddLogEntry(LogEntry logEntry);

        public void Trace(string message, params KeyValuePair<string, object>[] args)
        {
            if (String.IsNullOrWhiteSpace(message)) return;
            LogEntry le = new LogEntry();
            // Local time from DateTime.Now, not UTC.
            le.Date = DateTime.Now;
            le.Type = LoggerType.Trace;
            le.Message = message;
            // With no extra arguments the list is empty, not null, so StringArgs gives null.
            le.Args = new List<KeyValuePair<string, object>>(args);
            AddLogEntry(le);
        }

        public void Error(Exception ex, params KeyValuePair<string, object>[] args)
        {
            if (ex == null) return;
            LogEntry le = new LogEntry();
            le.Date = DateTime.Now;
            le.Type = LoggerType.Error;
            le.Message = ex.Message;
            // Copied into a new list so the stack-trace pair can be appended without changing the
            // caller's array.
            le.Args = new List<KeyValuePair<string, object>>(args);
            // An exception that was created but never thrown has no stack trace, so no pair is
            // added for it.
            if (ex.StackTrace != null)
                le.Args.Add(new KeyValuePair<string, object>("StackTrace", ex.StackTrace));
            AddLogEntry(le);
        }

        public void Fatal(Exception ex, params KeyValuePair<string, object>[] args)
        {
            if (ex == null) return;
            LogEntry le = new LogEntry();
            le.Date = DateTime.Now;
            le.Type = LoggerType.Fatal;
            le.Message = ex.Message;
            le.Args = new List<KeyValuePair<string,object>>(args);
            if (ex.StackTrace != null)
                le.Args.Add(new KeyValuePair<string, object>("StackTrace", ex.StackTrace));
            AddLogEntry(le);
        }

        public void Info(string message, params KeyValuePair<string, object>[] args)
        {
            if (String.IsNullOrWhiteSpace(message)) return;
            LogEntry le = new LogEntry();
            le.Date = DateTime.Now;
            le.Type = LoggerType.Info;
            le.Message = message;
            le.Args = new List<KeyValuePair<string, object>>(args);
            AddLogEntry(le);
        }

        public void Warn(string message, params KeyValuePair<string, object>[] args)
        {
            if (String.IsNullOrWhiteSpace(message)) return;
            LogEntry le = new LogEntry();
            le.Date = DateTime.Now;
            le.Type = LoggerType.Warn;
            le.Message = message;
            le.Args = new List<KeyValuePair<string, object>>(args);
            AddLogEntry(le);
        }

        /// <summary>
        /// Left to the subclass, like AddLogEntry; nothing in this class calls it.
        /// </summary>
        public abstract void Flush();
    }
}
