/*
 * Read-only event data for a document add, holding a name, a folder name, the user and a
 * timestamp; each value is set once by the constructor and then exposed unchanged through
 * getter-only properties.
 */
using System;

namespace SOLRITRA.Core.HubsNode
{
    public class OnAddDocumentEventArgs : EventArgs
    {
        private readonly string name;
        private readonly string folderName;
        private readonly Entities.MeetingUser user;
        private readonly DateTimeOffset serverTimestamp;

        /// <summary>
        /// Stores each argument as given, with no null or empty checks, so a handler may see null
        /// values.
        /// </summary>
        public OnAddDocumentEventArgs(string name, string folderName, Entities.MeetingUser user, DateTimeOffset serverTimestamp)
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
