using System;
using System.Collections.Generic;

namespace SOLRITRA.Core.Entities
{
    /// <summary>
    /// Class that defines a poll.
    /// </summary>
    public class PollInfo
    {
        /// <summary>
        /// Gets or sets the poll unique id. Primary key.
        /// </summary>
        public Guid PollId { get; set; }
        /// <summary>
        /// Gets or sets the name of the poll.
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// Gets or sets the unique id of the device where this poll was created.
        /// </summary>
        public string CreatedByDeviceUniqueId { get; set; }
        /// <summary>
        /// Gets or sets a brief description of the poll.
        /// </summary>
        public string Description { get; set; }
        /// <summary>
        /// Gets or sets the creation date.
        /// </summary>
        public DateTimeOffset CreationDate { get; set; }
        /// <summary>
        /// Gets or sets the last time this poll was updated / changed.
        /// </summary>
        public DateTimeOffset UpdateDate { get; set; }
        
        /// <summary>
        /// Gets or sets the poll items.
        /// </summary>
        public List<PollItemInfo> Items { get; set; }
    }
}
