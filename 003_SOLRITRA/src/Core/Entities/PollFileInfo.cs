using SOLRITRA.Core.Common;
using System;

namespace SOLRITRA.Core.Entities
{
    /// <summary>
    /// Clas that defines a poll file.
    /// </summary>
    public class PollFileInfo
    {
        /// <summary>
        /// Gets or sets the file unique id. Primary key.
        /// </summary>
        public Guid FileId { get; set; }
        /// <summary>
        /// Gets or sets the unique id of the poll the file belongs to.
        /// </summary>
        public Guid PollId { get; set; }
        /// <summary>
        /// Gets or sets the file name.
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// Gets or sets the type of file.
        /// </summary>
        public FileType FileType { get; set; }
    }
}
