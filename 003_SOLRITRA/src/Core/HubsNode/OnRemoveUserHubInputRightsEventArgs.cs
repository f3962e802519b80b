/*
 * Holds a device identifier, the calling MeetingUser and a server timestamp for an event, but
 * declares no constructor. With only the implicit parameterless constructor, the fields start as
 * null, null and default(DateTimeOffset) until the creator assigns them through the setters, for
 * example in an object initializer.
 */
using System;
using SOLRITRA.Core.Entities;
using System.Runtime.CompilerServices;
namespace SOLRITRA.Core.HubsNode
{
    public class OnRemoveUserHubInputRightsEventArgs : EventArgs
    {
        private MeetingUser callerUser;
        private string deviceUniqueId;
        private DateTimeOffset serverTimestamp;
        /// <summary>
        /// Returns null if the creator never assigned it, so readers must handle a missing caller.
        /// </summary>
        public MeetingUser CallerUser
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return callerUser;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                callerUser = value;
            }
        }
        public string DeviceUniqueId
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return deviceUniqueId;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                deviceUniqueId = value;
            }
        }
        /// <summary>
        /// An unset timestamp reads as default(DateTimeOffset), which is a valid value, so the type
        /// alone cannot tell it apart from one that was deliberately assigned.
        /// </summary>
        public DateTimeOffset ServerTimestamp
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return serverTimestamp;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                serverTimestamp = value;
            }
        }
    }
}
