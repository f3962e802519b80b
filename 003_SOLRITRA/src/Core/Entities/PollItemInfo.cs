using System;
using System.Collections.Generic;

namespace SOLRITRA.Core.Entities
{
    /// <summary>
    /// Class that defines a poll item.
    /// </summary>
    public class PollItemInfo
    {
        /// <summary>
        /// Gets or sets the item unique id. Primary key.
        /// </summary>
        public Guid ItemId { get; set; }
        /// <summary>
        /// Gets or sets the question that this item represents.
        /// </summary>
        public string Question { get; set; }
        /// <summary>
        /// Gets or sets an additional description of the question to help users
        /// understand why this question is on the poll and how to answer it.
        /// This is optional.
        /// </summary>
        public string QuestionDescription { get; set; }
        /// <summary>
        /// Gets or sets the order in which this item appears when showing a 
        /// list of items. 
        /// </summary>
        public double Order { get; set; }
        /// <summary>
        /// Gets or sets the type of item.
        /// </summary>
        public PollItemType Type { get; set; }
        /// <summary>
        /// Gets or sets the id of the file that is associated with this
        /// poll item. Set it to null if this poll item doesn't has any
        /// file associated to it.
        /// </summary>
        public Guid? FileId { get; set; }
        /// <summary>
        /// Gets or sets the allowed responses for this question.
        /// </summary>
        public List<PollItemResponseInfo> AllowedResponse { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="PollItemInfo"/> class.
        /// </summary>
        public PollItemInfo()
        {
            // Starts with an empty list so callers can add responses without a null check.
            AllowedResponse = new List<PollItemResponseInfo>();
        }
    }
}
