/*
 * Wraps an activation seat under a "seat" key for JSON serialization.
 */
using Newtonsoft.Json;
namespace DravoVo.License
{
    public class ActivationRequest
    {
        [JsonProperty("seat")]
        public ActivationSeat Seat { get; set; }
    }
}
