/*
 * Read-only event data carrying an ElementState for an element addressed by page key and element
 * key, with the user and a timestamp; it holds a state value rather than a whole ElementInfo as
 * the add-element event data does.
 */
using System;

namespace SOLRITRA.Core.HubsNode
{
    public class OnUpdatePageElementEventArgs : EventArgs
    {
        private readonly string pageKey;
        private readonly string elementKey;
        private readonly Entities.ElementState state;
        private readonly Entities.MeetingUser user;
        private readonly DateTimeOffset serverTimestamp;

        /// <summary>
        /// All five values are stored unchecked and never reassigned afterwards, since every field
        /// is readonly.
        /// </summary>
        public OnUpdatePageElementEventArgs(string pageKey, string elementKey, Entities.ElementState state, Entities.MeetingUser user, DateTimeOffset serverTimestamp)
        {
            this.pageKey = pageKey;
            this.elementKey = elementKey;
            this.state = state;
            this.user = user;
            this.serverTimestamp = serverTimestamp;
        }

        public string PageKey => pageKey;

        public string ElementKey => elementKey;

        public Entities.ElementState State => state;

        public Entities.MeetingUser User => user;

        public DateTimeOffset ServerTimestamp => serverTimestamp;
    }
}
