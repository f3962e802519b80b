/*
 * Identifies a device by ID and name for JSON; ActivationSeat extends it.
 */
using Newtonsoft.Json;
namespace DravoVo.License
{
    public class Seat
    {
        [JsonProperty("device_uuid")]
        public string DeviceUUID { get; set; }
        [JsonProperty("device_name")]
        public string DeviceName { get; set; }
    }
}
