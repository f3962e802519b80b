/*
 * Holds a license key's JSON fields: a numeric ID, a type code, a trial flag, an optional
 * expiration date and a serial.
 */
using Newtonsoft.Json;
using System;
namespace DravoVo.License
{
    public class LicenseData
    {
        [JsonProperty("id")]
        public int ID { get; set; }
        [JsonProperty("type")]
        public string TypeCode { get; set; }
        [JsonProperty("trial")]
        public bool Trial { get; set; }
        /// <summary>
        /// Null when the JSON has no date.
        /// </summary>
        [JsonProperty("expiration_date")]
        public DateTime? ExpirationDate { get; set; }
        [JsonProperty("uuid")]
        public string Serial { get; set; }
    }
}
