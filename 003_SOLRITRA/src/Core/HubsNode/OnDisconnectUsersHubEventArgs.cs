/*
 * Packages a list of device identifiers, the calling MeetingUser and a server timestamp for an
 * event that covers several devices at once. All three fields are readonly and exposed only
 * through getters, so none of these references can be replaced after construction.
 */
using System;
using System.Collections.Generic;
using SOLRITRA.Core.Entities;
using System.Runtime.CompilerServices;
namespace SOLRITRA.Core.HubsNode
{
    public class OnDisconnectUsersHubEventArgs : EventArgs
    {
        // Fields.
        private readonly List<string> devicesUniqueIds;
        private readonly MeetingUser callerUser;
        private readonly DateTimeOffset serverTimestamp;

        // Class constructor.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public OnDisconnectUsersHubEventArgs(List<string> devicesUniqueIds, MeetingUser callerUser, DateTimeOffset serverTimestamp)
        {
            // The caller's list is kept by reference, not copied, so any later Add or Remove on it
            // by the creator or a handler shows through DevicesUniqueIds.
            this.devicesUniqueIds = devicesUniqueIds;
            this.callerUser = callerUser;
            this.serverTimestamp = serverTimestamp;
        }

        // Properties.
        public List<string> DevicesUniqueIds
        {
            [MethodImpl(MethodImplOptions.NoInlining)] get { return devicesUniqueIds; }
        }
        public MeetingUser CallerUser
        {
            [MethodImpl(MethodImplOptions.NoInlining)] get { return callerUser; }
        }
        public DateTimeOffset ServerTimestamp
        {
            [MethodImpl(MethodImplOptions.NoInlining)] get { return serverTimestamp; }
        }
    }
}
