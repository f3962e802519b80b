/*
 * Carries one key change for a device: the key as a string, whether it is down, the calling
 * MeetingUser and a server timestamp. The key, flag, caller and timestamp are readonly and can be
 * set only in the constructor. The device identifier can still be reassigned through its public
 * setter.
 */
using System;
using SOLRITRA.Core.Entities;
using System.Runtime.CompilerServices;
namespace SOLRITRA.Core.HubsNode
{
    public class OnSetHubKeyEventArgs : EventArgs
    {
        /// <summary>
        /// Left writable so that DeviceUniqueId can have a setter; every other field here is
        /// readonly.
        /// </summary>
        private string deviceUniqueId;
        private readonly string key;
        private readonly bool isDown;
        private readonly MeetingUser callerUser;
        private readonly DateTimeOffset serverTimestamp;

        /// <summary>
        /// The key string is stored verbatim, with no parsing or null check, so handlers decide how
        /// to interpret it and must cope with null or empty values.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public OnSetHubKeyEventArgs(string deviceUniqueId, string key, bool isDown, MeetingUser callerUser, DateTimeOffset serverTimestamp)
        {
            DeviceUniqueId = deviceUniqueId;
            this.key = key;
            this.isDown = isDown;
            this.callerUser = callerUser;
            this.serverTimestamp = serverTimestamp;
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
        public string Key
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return key;
            }
        }
        /// <summary>
        /// Each instance holds a single state, so one object cannot describe both a press and the
        /// matching release.
        /// </summary>
        public bool IsDown
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return isDown;
            }
        }
        public MeetingUser CallerUser
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return callerUser;
            }
        }
        public DateTimeOffset ServerTimestamp
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return serverTimestamp;
            }
        }
    }
}
