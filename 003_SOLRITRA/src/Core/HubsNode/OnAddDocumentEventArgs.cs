using System;

namespace SOLRITRA.Core.HubsNode
{
    /// <summary>
    /// Event data for a document added to a folder, carrying the user and the server time.
    /// </summary>
    public class OnAddDocumentEventArgs : EventArgs
    {
        private readonly string name;
        private readonly string folderName;
        private readonly Entities.MeetingUser user;
        private readonly DateTimeOffset serverTimestamp;

        public string Name => name;

        public string FolderName => folderName;

        public Entities.MeetingUser User => user;

        public DateTimeOffset ServerTimestamp => serverTimestamp;
    }
}
