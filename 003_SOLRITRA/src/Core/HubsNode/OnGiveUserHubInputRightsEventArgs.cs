/*
 * Carries a device identifier, the calling MeetingUser and a server timestamp to an event's
 * handlers in one EventArgs instance. The constructor assigns the values through the public
 * setters, and they stay settable, so the object is mutable for its whole life and one handler can
 * overwrite a value before the next handler reads it.
 */
using System;
using SOLRITRA.Core.Entities;
using System.Runtime.CompilerServices;
namespace SOLRITRA.Core.HubsNode
{
    public class OnGiveUserHubInputRightsEventArgs : EventArgs
    {
        private MeetingUser callerUser;
        private string deviceUniqueId;
        private DateTimeOffset serverTimestamp;

        /// <summary>
        /// Nothing is checked: a null device id or caller is kept as is, and the timestamp is
        /// whatever the raiser supplies rather than a value read from a clock here.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public OnGiveUserHubInputRightsEventArgs(string deviceUniqueId, MeetingUser callerUser, DateTimeOffset serverTimestamp)
        {
            CallerUser = callerUser;
            DeviceUniqueId = deviceUniqueId;
            ServerTimestamp = serverTimestamp;
        }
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
