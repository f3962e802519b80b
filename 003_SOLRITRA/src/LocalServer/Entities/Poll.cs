using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SOLRITRA.LocalServer.Entities {
    /// <summary>
    /// Class that encapsulates the polls to run in the meeting
    /// </summary>
    [Table("Polls")]
    public class Poll {
        #region Constructors                        
        /// <summary>
        /// Starts with an empty item set so callers can add items without a null check.
        /// </summary>
        public Poll()    {
            // Items belong to the poll through PollId; deleting the poll row cascades in the
            // database to its items, their responses and meeting answers.
            PollsItems = new HashSet<PollsItem>();                        
        }
        #endregion Constructors

        /// <summary>
        /// Poll id
        /// </summary>
        [Key]
        public string          PollId                    { get; set; }
        /// <summary>
        /// Id of user that manage this poll
        /// </summary>
        public string          UserId                    { get; set; }

        /// <summary>
        /// Poll name
        /// </summary>
        public string          Name                      { get; set; }

        /// <summary>
        /// Device id for device that create the poll
        /// </summary>        
        public string          DeviceUniqueId            { get; set; }

        /// <summary>
        /// Poll description
        /// </summary>
        public string          Description               { get; set; }

        /// <summary>
        /// Poll creation date
        /// </summary>
        public string          CreationDate              { get; set; }

        /// <summary>
        /// Poll update date
        /// </summary>
        public string          UpdateDate                { get; set; }

        /// <summary>
        /// Collection of poll items
        /// </summary>
        public virtual ICollection<PollsItem> PollsItems { get; set; }        
    }
}
