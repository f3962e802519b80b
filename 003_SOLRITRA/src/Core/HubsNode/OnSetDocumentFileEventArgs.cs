/*
 * Read-only event data linking a document, named by its name and folder name, to a file
 * identifier, together with the user and a timestamp; it is the add and delete document shape plus
 * one Guid.
 */
using System;

namespace SOLRITRA.Core.HubsNode
{
    public class OnSetDocumentFileEventArgs : EventArgs
    {
        private readonly string name;
        private readonly string folderName;
        /// <summary>
        /// Guid is a value type, so this field is never null; an unset identifier shows up as
        /// Guid.Empty instead.
        /// </summary>
        private readonly Guid fileId;
        private readonly Entities.MeetingUser user;
        private readonly DateTimeOffset serverTimestamp;

        public OnSetDocumentFileEventArgs(string name, string folderName, Guid fileId, Entities.MeetingUser user, DateTimeOffset serverTimestamp)
        {
            this.name = name;
            this.folderName = folderName;
            this.fileId = fileId;
            this.user = user;
            this.serverTimestamp = serverTimestamp;
        }

        public string Name => name;

        public string FolderName => folderName;

        public Guid FileId => fileId;

        public Entities.MeetingUser User => user;

        public DateTimeOffset ServerTimestamp => serverTimestamp;
    }
}
