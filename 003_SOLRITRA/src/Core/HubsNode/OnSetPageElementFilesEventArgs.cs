/*
 * Read-only event data attaching two file identifiers, FileId and PdfFileId, to an element
 * addressed by page key and element key, with the user and a timestamp.
 */
using System;

namespace SOLRITRA.Core.HubsNode
{
    public class OnSetPageElementFilesEventArgs : EventArgs
    {
        private readonly string pageKey;
        private readonly string elementKey;
        private readonly Guid fileId;
        private readonly Guid pdfFileId;
        private readonly Entities.MeetingUser user;
        private readonly DateTimeOffset serverTimestamp;

        /// <summary>
        /// Both Guid parameters have the same type and sit side by side, so only the argument order
        /// decides which value becomes PdfFileId; nothing requires them to differ or to be
        /// non-empty.
        /// </summary>
        public OnSetPageElementFilesEventArgs(string pageKey, string elementKey, Guid fileId, Guid pdfFileId, Entities.MeetingUser user, DateTimeOffset serverTimestamp)
        {
            this.pageKey = pageKey;
            this.elementKey = elementKey;
            this.fileId = fileId;
            this.pdfFileId = pdfFileId;
            this.user = user;
            this.serverTimestamp = serverTimestamp;
        }

        public string PageKey => pageKey;

        public string ElementKey => elementKey;

        public Guid FileId => fileId;

        public Guid PdfFileId => pdfFileId;

        public Entities.MeetingUser User => user;

        public DateTimeOffset ServerTimestamp => serverTimestamp;
    }
}
