/*
 * Read-only event data naming an element only by its page key and element key, with the user and a
 * timestamp; unlike the add-element event data, it carries no ElementInfo.
 */
using System;

namespace SOLRITRA.Core.HubsNode
{
    public class OnDeleteElementFromPageEventArgs : EventArgs
    {
        private readonly string pageKey;
        private readonly string elementKey;
        private readonly Entities.MeetingUser user;
        private readonly DateTimeOffset serverTimestamp;

        /// <summary>
        /// Neither key is checked for null or emptiness before being stored.
        /// </summary>
        public OnDeleteElementFromPageEventArgs(string pageKey, string elementKey, Entities.MeetingUser user, DateTimeOffset serverTimestamp)
        {
            this.pageKey = pageKey;
            this.elementKey = elementKey;
            this.user = user;
            this.serverTimestamp = serverTimestamp;
        }

        public string PageKey => pageKey;

        public string ElementKey => elementKey;

        public Entities.MeetingUser User => user;

        public DateTimeOffset ServerTimestamp => serverTimestamp;
    }
}
