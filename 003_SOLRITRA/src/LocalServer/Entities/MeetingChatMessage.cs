/*
 * Maps one row of the MeetingChatMessages table, a message posted in a meeting with optional
 * TextMessage and FileId values.
 */
using System.ComponentModel.DataAnnotations;

namespace SOLRITRA.LocalServer.Entities {
    public class MeetingChatMessage {
        /// <summary>
        /// SQLite assigns ID on insert through AUTOINCREMENT; MessageId is a separate text
        /// identifier.
        /// </summary>
        [Key]
        public int          ID                  { get; set; }
        public string       MessageId           { get; set; }
        public string       MeetingId           { get; set; }
        public string       UserId              { get; set; }
        public string       UserNickname        { get; set; }
        public string       CreationDate        { get; set; }
        public string       TextMessage         { get; set; }
        public string       FileId              { get; set; }
        public string       DeviceUniqueId      { get; set; }
    }
}
