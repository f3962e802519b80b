using Newtonsoft.Json.Serialization;

namespace SOLRITRA.Core.Entities
{
    /// <summary>
    /// Resolves a meeting's saved state from the JsonProperty, JsonIgnore and JsonConstructor marks
    /// on the meeting classes. One shared instance keeps the contracts it builds, so saving and
    /// loading read the same ones.
    /// </summary>
    public class MeetingContractResolver : DefaultContractResolver
    {
        public static MeetingContractResolver Instance { get; } = new MeetingContractResolver();
    }
}
