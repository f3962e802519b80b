using System;

namespace SOLRITRA.Core.Entities
{
    /// <summary>
    /// Class that defines a poll item response.
    /// </summary>
    public class PollItemResponseInfo
    {
        /// <summary>
        /// Gets or sets the response unique id. Primary key.
        /// </summary>
        public Guid ResponseId { get; set; }
        /// <summary>
        /// Gets or sets the response.
        /// </summary>
        public string Response { get; set; }
        /// <summary>
        /// Gets or sets a boolean indicating if this response is the true
        /// response or not.
        /// </summary>
        public bool IsTrue { get; set; }
    }
}
