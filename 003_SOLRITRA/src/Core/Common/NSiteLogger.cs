/*
 * Wraps an NLog logger behind ISiteLogger and turns each call into a LogEventInfo with a UTC
 * timestamp. When extra key/value pairs are given, they are stored as JSON in an "Args" property.
 * Trace, Info and Warn take a message and drop blank ones. Error and Fatal take an exception, drop
 * null ones and cancellations, and append their own pairs after the caller's. Error also expands
 * Entity Framework validation failures into readable text. Every public logging method goes
 * through CreateEvent and then writes once to the named logger.
 */
using NLog;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data.Entity.Validation;
using System.Linq;
using System.Threading.Tasks;

namespace SOLRITRA.Core.Common
{
 

    public class NSiteLogger : ISiteLogger
    {
        /// <summary>
        /// Resolved once by name in the constructor, so every event from this instance goes to that
        /// NLog logger and its configured rules.
        /// </summary>
        private readonly NLog.Logger logger;
 
        public NSiteLogger(string loggerName)
        {
            logger = NLog.LogManager.GetLogger(loggerName);
        }


        public void Trace(string message, params KeyValuePair<string, object>[] args)
        {
            if (!string.IsNullOrWhiteSpace(message))
            {
                // An explicit null array becomes a null list, which CreateEvent treats as having
                // no arguments.
                var logEvnt = CreateEvent(LogLevel.Trace, message, args?.ToList());
                logger.Log(logEvnt);
            }
        }

        public void Error(Exception ex, params KeyValuePair<string, object>[] args)
        {
            List<KeyValuePair<string, object>> list;
            string str;
          
            if (ex == null)
                return;
            DbEntityValidationException entityValidException;

           
                // The caller's pairs come first, and the full exception text, including inner
                // exceptions and the stack trace, is appended under "Error".
                list = new List<KeyValuePair<string, object>>();
                if (args != null)
                    list.AddRange(args);
                list.Add(new KeyValuePair<string, object>("Error", ex.ToString()));
         

            // Cancelled operations return here without logging anything.
            if(ex is TaskCanceledException)
            {
                return;
            }
            if (ex is OperationCanceledException)
            {
                return;
            }
         


            // Validation errors are looked for on the exception itself and then only one level
            // down in InnerException.
            if (ex is DbEntityValidationException dbEntityValidationException)
                entityValidException = dbEntityValidationException;
            else
                entityValidException = null;
            if (entityValidException == null)
            {
                if (ex.InnerException is DbEntityValidationException innerException)
                    entityValidException = innerException;
                else
                    entityValidException = null;
            }
            
            if (entityValidException != null)
            {
                    
                str = string.Empty;
                // Each entity gets a header line and one line per failed property. For example, an
                // Order in state Added with a bad Name yields 'Entity of type "Order" in state
                // "Added" has the following validation errors:' followed by 'Property: "Name",
                // Error: "..."'.
                foreach (DbEntityValidationResult validationResult in entityValidException.EntityValidationErrors)
                {
                    if (!string.IsNullOrEmpty(str))
                        str += Environment.NewLine;
                    str = str + string.Format("Entity of type \"{0}\" in state \"{1}\" has the following validation errors:", validationResult.Entry.Entity.GetType().Name, validationResult.Entry.State);
                   
                    foreach (DbValidationError validationError in validationResult.ValidationErrors)
                        str += Environment.NewLine + string.Format("Property: \"{0}\", Error: \"{1}\"", validationError.PropertyName, validationError.ErrorMessage);
                 
                }
                // The "EntityError" pair is added only when at least one entity result produced
                // text.
                if (!string.IsNullOrEmpty(str))
                    list.Add(new KeyValuePair<string, object>("EntityError", str));
            }

            // The event message is only ex.Message, and the details travel in the properties.
            var logEvnt = CreateEvent(LogLevel.Error, ex.Message, list);

            logger.Log(logEvnt);
        }

        public void Fatal(Exception ex, params KeyValuePair<string, object>[] args)
        {
            if (ex == null)
                return;

            if (ex is OperationCanceledException)
                return;

            var list = new List<KeyValuePair<string, object>>();
            if (args != null)
                list.AddRange(args);
            // Fatal records only the stack trace, not ex.ToString(), so inner exception details
            // are not included.
            if (ex.StackTrace != null)
                list.Add(new KeyValuePair<string, object>("StackTrace", ex.StackTrace));


            var logEvnt = CreateEvent(LogLevel.Fatal, ex.Message, list);

            logger.Log(logEvnt);
        }

        public void Info(string message, params KeyValuePair<string, object>[] args)
        {
            if (string.IsNullOrWhiteSpace(message))
                return;


              var logEvnt =   CreateEvent(LogLevel.Info, message, args != null ? args.ToList() : null);
            logger.Log(logEvnt);
        }

        public void Warn(string message, params KeyValuePair<string, object>[] args)
        {
            if (string.IsNullOrWhiteSpace(message))
                return;


            var logEvnt = CreateEvent(LogLevel.Warn, message, args != null ? args.ToList() : null);
            logger.Log(logEvnt);
        }

        public void Flush()
        {
            // Flushes all NLog targets through the static LogManager, not only this logger's.
            LogManager.Flush();
        }

        private LogEventInfo CreateEvent(LogLevel level, string message, List<KeyValuePair<string, object>> args)
        {
            // The timestamp is set explicitly in UTC.
            var e = new LogEventInfo
            {
                TimeStamp = DateTime.UtcNow,
                Level = level,
                Message = message
            };

            // A null or empty argument list adds no "Args" property.
            if (args?.Count > 0)
            {
                var dictionary = new Dictionary<string, object>();

                // A repeated key overwrites the earlier value here; a null key throws.
                foreach (var arg in args)
                    dictionary[arg.Key] = arg.Value;

                // Stored as a single JSON string of the pair list, in the order the pairs were
                // added.
                e.Properties.Add("Args", JsonConvert.SerializeObject(args));
            }

            return e;
        }
    }
}
