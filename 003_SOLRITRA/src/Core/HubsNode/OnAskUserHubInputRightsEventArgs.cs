/*
 * Bundles a device identifier string, the calling MeetingUser and a server-side timestamp into one
 * EventArgs object, so an event can hand all three to its handlers together. The constructor
 * passes each argument through its property setter, and every property stays writable afterwards,
 * so a handler can change what later handlers read.
 */
using System;
using SOLRITRA.Core.Entities;
using System.Runtime.CompilerServices;
namespace SOLRITRA.Core.HubsNode
{
    public class OnAskUserHubInputRightsEventArgs : EventArgs
    {
        private MeetingUser callerUser;
        private string deviceUniqueId;
        private DateTimeOffset serverTimestamp;

        /// <summary>
        /// Nothing is validated here: a null device id or caller is stored and returned unchanged.
        /// The device id comes first in the parameter list even though it is assigned second.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public OnAskUserHubInputRightsEventArgs(string deviceUniqueId, MeetingUser callerUser, DateTimeOffset serverTimestamp)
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
