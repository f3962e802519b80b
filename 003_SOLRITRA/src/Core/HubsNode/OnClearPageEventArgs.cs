/*
 * Read-only event data for clearing a page, naming the page by key with the user and a timestamp;
 * it carries no element key or element content.
 */
using System;

namespace SOLRITRA.Core.HubsNode
{
    public class OnClearPageEventArgs : EventArgs
    {
        private readonly string pageKey;
        private readonly Entities.MeetingUser user;
        private readonly DateTimeOffset serverTimestamp;

        /// <summary>
        /// All three arguments are stored unchecked.
        /// </summary>
        public OnClearPageEventArgs(string pageKey, Entities.MeetingUser user, DateTimeOffset serverTimestamp)
        {
            this.pageKey = pageKey;
            this.user = user;
            this.serverTimestamp = serverTimestamp;
        }

        public string PageKey => pageKey;

        public Entities.MeetingUser User => user;

        public DateTimeOffset ServerTimestamp => serverTimestamp;
    }
}
