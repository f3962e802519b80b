/*
 * Read-only event data for adding an element to a page, pairing a page key with an ElementInfo,
 * the user and a timestamp; the fields are readonly, so the instance keeps the same references for
 * its lifetime.
 */
using System;

namespace SOLRITRA.Core.HubsNode
{
    public class OnAddElementToPageEventArgs : EventArgs
    {
        private readonly string pageKey;
        private readonly Entities.ElementInfo element;
        private readonly Entities.MeetingUser user;
        private readonly DateTimeOffset serverTimestamp;

        /// <summary>
        /// No argument is validated; a null key, element or user passes straight through to the
        /// properties.
        /// </summary>
        public OnAddElementToPageEventArgs(string pageKey, Entities.ElementInfo element, Entities.MeetingUser user, DateTimeOffset serverTimestamp)
        {
            this.pageKey = pageKey;
            this.element = element;
            this.user = user;
            this.serverTimestamp = serverTimestamp;
        }

        public string PageKey => pageKey;

        public Entities.ElementInfo Element => element;

        public Entities.MeetingUser User => user;

        public DateTimeOffset ServerTimestamp => serverTimestamp;
    }
}
