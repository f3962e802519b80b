using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SOLRITRA.LocalServer.Entities {
    /// <summary>
    /// Class for items for poll
    /// </summary>
    [Table("PollsItems")]
    public class PollsItem {
        /// <summary>
        /// Item id
        /// </summary>
        [Key]
        public string          ItemId                                       { get; set; }

        /// <summary>
        /// Poll identifier for this item
        /// </summary>
        public string          PollId                                       { get; set; }        

        /// <summary>
        /// Id of the file to show in this item
        /// </summary>
        public string          FileId                                       { get; set; }

        /// <summary>
        /// Item question
        /// </summary>
        public string          Question                                     { get; set; }

        /// <summary>
        /// Question description
        /// </summary>
        public string          QuestionDescription                          { get; set; }

        /// <summary>
        /// Question order
        /// </summary>
        public int             ItemOrder                                    { get; set; }

        /// <summary>
        /// Type for poll item
        /// </summary>
        public int             ItemType                                     { get; set; }

        /// <summary>
        /// Not virtual and not set in a constructor, so it is null unless loaded or assigned
        /// explicitly. Responses reference ItemId with ON DELETE CASCADE, so deleting an item
        /// removes them.
        /// </summary>
        public ICollection<PollsItemsResponse>  PollsItemsResponses         { get; set; }
    }    
}
