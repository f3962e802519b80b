/*
 * Maps a row of the MeetingPollsResponses table, keyed by the string MeetingResponseId, that ties
 * a meeting and an item to a user, a device and a Response text, with both dates kept as plain
 * strings rather than DateTime.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SOLRITRA.LocalServer.Entities
{
    [Table("MeetingPollsResponses")]
    public class MeetingPollsResponse
    {
        [Key]
        public string MeetingResponseId { get; set; }
        public string MeetingId { get; set; }
        public string ItemId { get; set; }
        public string UserNickname { get; set; }
        public string DeviceUniqueId { get; set; }
        public string DeviceOs { get; set; }
        public string UserId { get; set; }
        public string Response { get; set; }
        public string CreationDate { get; set; }
        public string UpdateDate { get; set; }

       
        public virtual ICollection<MeetingPollsResponsesDetail> MeetingPollsResponsesDetails { get; set; }

        public MeetingPollsResponse()
        {
            // Starting with an empty set means details can be added to a new instance without a
            // null check on the collection.
            MeetingPollsResponsesDetails = new HashSet<MeetingPollsResponsesDetail>();
        }
    }
}
