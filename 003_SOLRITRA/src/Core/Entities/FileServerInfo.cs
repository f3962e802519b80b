using System;
using SOLRITRA.Core.Common;

namespace SOLRITRA.Core.Entities
{
    /// <summary>
    /// File record tied to a chat message, identifying the sender and the conversation it belongs
    /// to.
    /// </summary>
    public class ChatFileServerInfo : FileServerInfoBase
    {
        private string userId;
        /// <summary>
        /// Holds the conversation identifier; IsGroup tells whether it names a group rather than a
        /// single user.
        /// </summary>
        private string destinationId;
        private bool isGroup;

        public ChatFileServerInfo()
        {
        }

        /// <summary>
        /// The info of a file known so far only by its name.
        /// </summary>
        public ChatFileServerInfo(string name)
        {
            Name = name;
        }

        /// <summary>
        /// Gets or sets the user identifier.
        /// </summary>
        /// <value>
        /// The user identifier.
        /// </value>
        public string UserId
        {
            get { return userId; }
            set { userId = value; }
        }

        /// <summary>
        /// Gets or sets the conversation identifier.
        /// </summary>
        /// <value>
        /// The conversation identifier.
        /// </value>
        public string DestinationId
        {
            get { return destinationId; }
            set { destinationId = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is group.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is group; otherwise, <c>false</c>.
        /// </value>
        public bool IsGroup
        {
            get { return isGroup; }
            set { isGroup = value; }
        }
    }
    /// <summary>
    /// File record attached to a poll, carrying the poll identifier, free-form tags and the
    /// creation time.
    /// </summary>
    public class PollFileServerInfo : FileServerInfoBase
    {
        private Guid pollId;
        private string tags;
        /// <summary>
        /// Stored with its offset, so the original time zone is kept alongside the instant.
        /// </summary>
        private DateTimeOffset creationDate;

        public PollFileServerInfo()
        {
        }

        /// <summary>
        /// The info of a file known so far only by its name.
        /// </summary>
        public PollFileServerInfo(string name)
        {
            Name = name;
        }

        public Guid PollId
        {
            get { return pollId; }
            set
            {
                pollId = value;
            }
        }
        public string Tags
        {
            get { return tags; }
            set
            {
                tags = value;
            }
        }
        public DateTimeOffset CreationDate
        {
            get { return creationDate; }
            set { creationDate = value; }
        }
    }
    /// <summary>
    /// Fields shared by every file kept on the file server; FileType and an integer length describe
    /// the stored content.
    /// </summary>
    public abstract class FileServerInfoBase
    {
        private Guid fileId;
        private string name;
        private FileType fileType;
        /// <summary>
        /// As an int, the length cannot represent files of 2 GB or more.
        /// </summary>
        private int lenght;
        private string customData;
        public Guid FileId
        {
            get { return fileId; }
            set { fileId = value; }
        }
        public string Name
        {
            get { return name; }
            set
            {
                name = value;
            }
        }
        public FileType FileType
        {
            get { return fileType; }
            set
            {
                fileType = value;
            }
        }
        public int Lenght
        {
            get { return lenght; }
            set
            {
                lenght = value;
            }
        }
        /// <summary>
        /// Opaque extra data the record does not interpret.
        /// </summary>
        public string CustomData
        {
            get { return customData; }
            set
            {
                customData = value;
            }
        }
    }
}
