/*
 * Maps the PollsItems table: one question of a poll, with a file id, a description, a position
 * given by ItemOrder and a short item type, plus its answer options as a collection.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SOLRITRA.LocalServer.Entities
{
    [Table("PollsItems")]
    public class PollsItem
    {
        [Key]
        public string ItemId { get; set; }
        public string PollId { get; set; }
        public string FileId { get; set; }
        public string Question { get; set; }
        public string QuestionDescription { get; set; }
        public int ItemOrder { get; set; }
        public short ItemType { get; set; }

        public virtual ICollection<PollsItemsResponse> PollsItemsResponses { get; set; }

        public PollsItem()
        {
            // An empty set lets answer options be added to a newly built item at once.
            PollsItemsResponses = new HashSet<PollsItemsResponse>();
        }
    }
}
