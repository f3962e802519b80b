/*
 * Read-only event data with the same four values as the add-document event data (name, folder
 * name, user and timestamp), kept as a separate type so a handler's signature tells a delete from
 * an add.
 */
using System;

namespace SOLRITRA.Core.HubsNode
{
    public class OnDeleteDocumentEventArgs : EventArgs
    {
        private readonly string name;
        private readonly string folderName;
        private readonly Entities.MeetingUser user;
        private readonly DateTimeOffset serverTimestamp;

        /// <summary>
        /// Values are stored as passed, without validation.
        /// </summary>
        public OnDeleteDocumentEventArgs(string name, string folderName, Entities.MeetingUser user, DateTimeOffset serverTimestamp)
        {
            this.name = name;
            this.folderName = folderName;
            this.user = user;
            this.serverTimestamp = serverTimestamp;
        }

        public string Name => name;

        public string FolderName => folderName;

        public Entities.MeetingUser User => user;

        public DateTimeOffset ServerTimestamp => serverTimestamp;
    }
}
