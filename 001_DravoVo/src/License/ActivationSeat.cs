/*
 * Adds optional active and installed-version fields to the base seat's device fields.
 */
using Newtonsoft.Json;

namespace DravoVo.License
{
    public class ActivationSeat : Seat
    {
        /// <summary>
        /// When null, this key is left out of the JSON.
        /// </summary>
        [JsonProperty(PropertyName = "active", NullValueHandling = NullValueHandling.Ignore)]

        public bool? Active { get; set; }
        [JsonProperty(PropertyName = "installed_version", NullValueHandling = NullValueHandling.Ignore)]
        public string InstalledVersion { get; set; }
    }
}
