/*
 * Read-only event data carrying a page key, an action as a JsonObject, the user and a timestamp;
 * the action is not interpreted here, so handlers read its contents themselves.
 */
using System;

namespace SOLRITRA.Core.HubsNode
{
    public class OnRunActionEventArgs : EventArgs
    {
        private readonly string pageKey;
        private readonly Entities.JsonObject action;
        private readonly Entities.MeetingUser user;
        private readonly DateTimeOffset serverTimestamp;

        /// <summary>
        /// The action is stored exactly as the caller passes it, with no parsing and no null check.
        /// </summary>
        public OnRunActionEventArgs(string pageKey, Entities.JsonObject action, Entities.MeetingUser user, DateTimeOffset serverTimestamp)
        {
            this.pageKey = pageKey;
            this.action = action;
            this.user = user;
            this.serverTimestamp = serverTimestamp;
        }

        public string PageKey => pageKey;

        public Entities.JsonObject Action => action;

        public Entities.MeetingUser User => user;

        public DateTimeOffset ServerTimestamp => serverTimestamp;
    }
}
