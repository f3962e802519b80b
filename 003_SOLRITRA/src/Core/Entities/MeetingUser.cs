/*
 * Represents one meeting participant keyed by its device identifier, serialized under the JSON
 * name UserUniqueId. Role checks scan Roles case-insensitively, and ActionReceived replaces the
 * construction-time UpdateDate.
 */
namespace SOLRITRA.Core.Entities
{
    using Newtonsoft.Json;
    using System.Collections.Generic;
    using System.Linq;


    /// <summary>
    /// A participant of a meeting, identified by its device
    /// </summary>
    public class MeetingUser
    {
        [JsonProperty("UserUniqueId")]
        public string DeviceUniqueId { get; set; }

        public string DeviceOs { get; set; }

        public string AppVersion { get; set; }

        public string ApiVersion { get; set; }

        public string UserNickname { get; set; }

        public string UserId { get; set; }

        public List<string> Roles { get; set; }

        public System.DateTimeOffset UpdateDate { get; set; }

        /// <summary>
        /// A null Roles list yields false, because the null-conditional result is compared with
        /// true.
        /// </summary>
        public bool IsHub => Roles?.Any(r => string.Equals(r, "Hub", System.StringComparison.OrdinalIgnoreCase)) == true;

        public bool IsModerator => Roles?.Any(r => string.Equals(r, "Moderator", System.StringComparison.OrdinalIgnoreCase)) == true;

        public bool IsWriter => Roles?.Any(r => string.Equals(r, "Writer", System.StringComparison.OrdinalIgnoreCase)) == true;

        public override bool Equals(object obj)
        {
            if (obj == null || GetType() != obj.GetType()) return false;
            // Equality depends only on DeviceUniqueId, ignoring case, so instances sharing a
            // device but differing in nickname or roles are equal, as are two null identifiers.
            return this.GetHashCode() == ((SOLRITRA.Core.Entities.MeetingUser)obj).GetHashCode();
        }

        /// <summary>
        /// Lowercasing keeps the hash consistent with the case-insensitive comparison Equals relies
        /// on.
        /// </summary>
        public override int GetHashCode() => new
        {
            device = DeviceUniqueId?.ToLower()
        }.GetHashCode();

        /// <summary>
        /// Records when an action of this user last arrived.
        /// </summary>
        public void ActionReceived(System.DateTimeOffset time) => UpdateDate = time;

        public MeetingUser()
        {
            UpdateDate = System.DateTimeOffset.Now;
                }
    }


}
