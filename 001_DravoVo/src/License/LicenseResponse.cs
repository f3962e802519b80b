/*
 * Maps a license reply: an ID, an exceeding flag with its optional expiry, the nested license key
 * data and an optional active flag.
 */
using Newtonsoft.Json;
using System;
namespace DravoVo.License
{
    public class LicenseResponse
    {
        [JsonProperty("id")]
        public int ID { get; set; }
        [JsonProperty("exceeding")]
        public bool Exceeding { get; set; }
        [JsonProperty("exceeding_expiration_date")]
        public DateTime? ExceedingExpiration { get; set; }
        [JsonProperty("license_key")]
        public LicenseData LicenseData { get; set; }
        /// <summary>
        /// Nullable, so a missing "active" stays null instead of reading as false.
        /// </summary>
        [JsonProperty("active")]
        public bool? Active { get; set; }
    }
}
