/*
 * Pairs a license type code with a device seat, serialized as "type" and "seat".
 */
using Newtonsoft.Json;
namespace DravoVo.License
{
    public class TrialRequest
    {
        [JsonProperty("type")]
        public string TypeCode { get; set; }
        [JsonProperty("seat")]
        public Seat Seat { get; set; }
    }
}
