/*
 * Logs errors and fatal failures from exceptions, and info, warnings and traces from messages.
 */
namespace SOLRITRA.Core
{
    using System;
    using System.Collections.Generic;

    public interface ISiteLogger
    {
        /// <summary>
        /// Any number of key-value pairs can follow the exception or message.
        /// </summary>
        void Error(Exception ex, params KeyValuePair<string, object>[] args);

        void Fatal(Exception ex, params KeyValuePair<string, object>[] args);

        void Info(string message, params KeyValuePair<string, object>[] args);

        void Warn(string message, params KeyValuePair<string, object>[] args);

        void Trace(string message, params KeyValuePair<string, object>[] args);

        void Flush();
    }
}
