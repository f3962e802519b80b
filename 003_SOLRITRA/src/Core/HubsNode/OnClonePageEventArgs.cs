/*
 * Read-only event data for cloning a page, holding the source key in PageKey and the new key in
 * NewPageKey, plus the user and a timestamp.
 */
using System;

namespace SOLRITRA.Core.HubsNode
{
    public class OnClonePageEventArgs : EventArgs
    {
        private readonly string pageKey;
        private readonly string newPageKey;
        private readonly Entities.MeetingUser user;
        private readonly DateTimeOffset serverTimestamp;

        /// <summary>
        /// Both keys are strings in adjacent positions, so the argument order at the call site
        /// alone decides which is the source; nothing checks that they differ or are non-null.
        /// </summary>
        public OnClonePageEventArgs(string pageKey, string newPageKey, Entities.MeetingUser user, DateTimeOffset serverTimestamp)
        {
            this.pageKey = pageKey;
            this.newPageKey = newPageKey;
            this.user = user;
            this.serverTimestamp = serverTimestamp;
        }

        public string PageKey => pageKey;

        public string NewPageKey => newPageKey;

        public Entities.MeetingUser User => user;

        public DateTimeOffset ServerTimestamp => serverTimestamp;
    }
}
