/*
 * Pairs a license serial with a device ID; the serial serializes as "license_uuid".
 */
using Newtonsoft.Json;
namespace DravoVo.License
{
    public class CheckRequest
    {
        [JsonProperty("license_uuid")]
        public string Serial { get; set; }
        [JsonProperty("device_uuid")]
        public string DeviceUUID { get; set; }
    }
}
