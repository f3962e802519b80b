/*
 * Maps the PollsItemsResponses table: one answer option of a poll item, keyed by ResponseId,
 * holding its text and a boolean IsTrue flag.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SOLRITRA.LocalServer.Entities
{
    [Table("PollsItemsResponses")]
    public class PollsItemsResponse
    {
        [Key]
        public string ResponseId { get; set; }
        public string ItemId { get; set; }
        public string Response { get; set; }
        public bool IsTrue { get; set; }
    }
}
