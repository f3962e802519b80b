/*
 * Carries one input sample for a device: a numeric point id, a WPF Point position, a down/up flag,
 * the calling MeetingUser and a server timestamp. Every value except the device identifier is
 * readonly and fixed at construction. The device id keeps a public setter, so it is the only value
 * a handler can change afterwards.
 */
using System;
using SOLRITRA.Core.Entities;
using System.Runtime.CompilerServices;
using System.Windows;
namespace SOLRITRA.Core.HubsNode
{
    public class OnSetHubInputEventArgs : EventArgs
    {
        /// <summary>
        /// Unlike the other fields, this one is not readonly, because DeviceUniqueId exposes a
        /// setter.
        /// </summary>
        private string deviceUniqueId;
        private readonly int pointId;
        /// <summary>
        /// System.Windows.Point is a struct of two doubles, so the stored position is a copy, and
        /// later changes to the caller's variable do not reach it.
        /// </summary>
        private readonly Point position;
        private readonly bool isDown;
        private readonly MeetingUser callerUser;
        private readonly DateTimeOffset serverTimestamp;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public OnSetHubInputEventArgs(string deviceUniqueId, int pointId, Point position, bool isDown, MeetingUser callerUser, DateTimeOffset serverTimestamp)
        {
            // Goes through the property setter, while the readonly fields below have to be written
            // directly, since they have no setters.
            DeviceUniqueId = deviceUniqueId;
            this.pointId = pointId;
            this.isDown = isDown;
            this.callerUser = callerUser;
            this.position = position;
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
        public int PointId
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return pointId;
            }
        }
        public Point Position
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return position;
            }
        }
        /// <summary>
        /// Stored as given; nothing in this class pairs down and up samples or checks the order in
        /// which they come.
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
