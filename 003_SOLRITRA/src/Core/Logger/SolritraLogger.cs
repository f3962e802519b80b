/*
 * Wraps one NLog logger behind level methods that turn a message or exception, plus optional
 * key-value pairs, into an NLog event with a UTC timestamp, and attach the pairs as a single JSON
 * string property. Trace, Info and Warn drop blank messages. Error and Fatal drop null exceptions,
 * use the exception message as the text and append its stack trace as an extra pair. A lazily
 * created shared instance is exposed through Default, but separately constructed instances write
 * to the same logger name. Flush asks NLog to write out buffered events.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace SOLRITRA.Core.Logger
{
    public class RmdLoggerConstants
    {
        /// <summary>
        /// Ids run from 0 for Trace to 5 for Fatal, ordered from least to most severe.
        /// </summary>
        public static List<LogType> LogTypes = new List<LogType>() { 
            new LogType(){TypeId=0, TypeName="Trace"},
            new LogType(){TypeId=1, TypeName="Debug"},
            new LogType(){TypeId=2, TypeName="Info"},
            new LogType(){TypeId=3, TypeName="Warn"},
            new LogType(){TypeId=4, TypeName="Error"},
            new LogType(){TypeId=5, TypeName="Fatal"},
        };

    }

    public class LogType
    {
        public int TypeId { get; set; }
        public string TypeName { get; set; }
    }

    public class SolritraLogger
    {
        /// <summary>
        /// The shared instance is created on the first read of Default, and Lazy's default mode
        /// lets only one thread create it.
        /// </summary>
        private static readonly Lazy<SolritraLogger> defaultInstance = new Lazy<SolritraLogger>(() => new SolritraLogger());

        private readonly NLog.Logger logger;

        public static SolritraLogger Default
        {
            get { return defaultInstance.Value; }
        }

        public SolritraLogger()
        {
            // Every instance writes to the same NLog logger named SolritraLog, so NLog
            // configuration rules must target that name.
            logger = NLog.LogManager.GetLogger("SolritraLog");
        }

        public void Trace(string message, params KeyValuePair<string, object>[] args)
        {
            if(string.IsNullOrWhiteSpace(message))
            {
                return;
            }

            // A null args array becomes a null list, which CreateEvent treats like an empty one,
            // so no Args property is added.
            var e = CreateEvent(NLog.LogLevel.Trace, message, args?.ToList());

            logger.Log(e);
        }

        public void Error(Exception ex, params KeyValuePair<string, object>[] args)
        {
            if (ex == null)
            {
                return;
            }

            var list = new List<KeyValuePair<string, object>>();
            if (args != null)
            {
                list.AddRange(args);
            }

            // An exception that was created but never thrown has no stack trace, so only its
            // message and the caller's pairs are logged.
            if (ex.StackTrace != null)
            {
                // The stack trace goes after the caller's pairs, so it is always the last entry in
                // the serialized list.
                list.Add(new KeyValuePair<string, object>("StackTrace", ex.StackTrace));
            }

            var e = CreateEvent(NLog.LogLevel.Error, ex.Message, list);

            logger.Log(e);
        }

        public void Fatal(Exception ex, params KeyValuePair<string, object>[] args)
        {
            if (ex == null)
            {
                return;
            }

            var list = new List<KeyValuePair<string, object>>();
            if (args != null)
            {
                list.AddRange(args);
            }

            if (ex.StackTrace != null)
            {
                list.Add(new KeyValuePair<string, object>("StackTrace", ex.StackTrace));
            }

            var e = CreateEvent(NLog.LogLevel.Fatal, ex.Message, list);

            logger.Log(e);
        }

        public void Info(string message, params KeyValuePair<string, object>[] args)
        {
            if (string.IsNullOrWhiteSpace(message))
            {
                return;
            }

            var e = CreateEvent(NLog.LogLevel.Info, message, args?.ToList());

            logger.Log(e);
        }

        public void Warn(string message, params KeyValuePair<string, object>[] args)
        {
            if (string.IsNullOrWhiteSpace(message))
            {
                return;
            }

            var e = CreateEvent(NLog.LogLevel.Warn, message, args?.ToList());

            logger.Log(e);
        }

        public void Flush()
        {
            NLog.LogManager.Flush();
        }

        private NLog.LogEventInfo CreateEvent(NLog.LogLevel level, string message, List<KeyValuePair<string, object>> args)
        {
            var e = new NLog.LogEventInfo()
            {
                TimeStamp = DateTime.UtcNow,
                Level = level,
                Message = message
            };

            // For Info("started") with no pairs, the empty array gives a list of count 0 and the
            // event carries only level, time and message.
            if (args?.Count > 0)
            {
                var dict = new Dictionary<string, object>();
                foreach(var kvp in args)
                {
                    // A repeated key overwrites the earlier value here;
                    // a null key throws.
                    dict[kvp.Key] = kvp.Value;
                }

                // The whole list is serialized, with each pair written as an object with Key and
                // Value fields, so a repeated key appears once per occurrence.
                e.Properties.Add("Args", JsonConvert.SerializeObject(args));
            }

            return e;
        }
    }
}
