/*
 * Holds one log record; Json.NET writes its properties in the fixed order Date, Type, Message,
 * Args.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using DravoVo.Utils;

namespace DravoVo.Utils
{
    public class LogEntry
    {
        [JsonProperty(Order = 0)]
        public DateTime Date { get; set; }

        /// <summary>
        /// StringEnumConverter writes the severity as its member name, such as "Warn", instead of
        /// its number.
        /// </summary>
        [JsonProperty(Order = 1)]
        [JsonConverter(typeof(StringEnumConverter))]
        public LoggerType Type { get; set; }

        [JsonProperty(Order = 2)]
        public string Message { get; set; }

        /// <summary>
        /// StringArgs below turns this list into one JSON string, giving null when the list is null
        /// or empty.
        /// </summary>
        [JsonProperty(Order = 3)]
        public List<KeyValuePair<string, object>> Args { get; set; }
        
        /// <summary>
        /// 组合使用的所有参数
        /// </summary>
        [JsonIgnore]
        public string StringArgs { get { if (Args == null) return null; return (Args.Count > 0) ? JsonConvert.SerializeObject(Args) : null; } set { } }
    }
}
