/*
 * Maps the MeetingPollsResponsesDetails table, each row linking a meeting response id to a
 * response id.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SOLRITRA.LocalServer.Entities
{
    [Table("MeetingPollsResponsesDetails")]
    public class MeetingPollsResponsesDetail
    {
        /// <summary>
        /// Both columns together form the key, ordered by Column Order, so each pair can appear
        /// only once.
        /// </summary>
        [Key]
        [Column(Order = 0)]
        public string MeetingResponseId { get; set; }
        [Key]
        [Column(Order = 1)]
        public string ResponseId { get; set; }

    }
}
