/*
 * Relays remote pointer and key input to a device, lists the devices that are connected directly,
 * and disconnects devices on request. SetInput and SetKey look up the device named in the
 * connection's query string in the shared MeetingData.UserInfos under its read lock, keyed by the
 * lowercased id. A device with a HubDeviceUniqueId is reached through its hub: the call goes to
 * HubNodeClient when one is set, otherwise to the hub device's own connections. A device without a
 * hub gets input directly, and only from the caller named in its UserInputRights.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using System.Threading;
using System.Windows;
using Microsoft.AspNet.SignalR;
using SOLRITRA.Core.Entities;

namespace SOLRITRA.Core.Hubs
{
    public partial class MeetingHub : Hub<IMeetingClient>, IMeetingHub
    {
        /// <summary>
        /// Returns false only when the query-string device is unknown. Every other path returns
        /// true, even when nothing is sent, so the result does not confirm delivery.
        /// </summary>
        public bool SetInput(int pointId, Point position, bool isDown)
        {
            string deviceUniqueId = Context.QueryString[Constants.DeviceUniqueId];
            MeetingUser callerUser = ((MeetingPrincipal)Context.User).MeetingUser;

            DateTimeOffset serverTimestamp;
            MeetingUserInfo user;

            MeetingApplication.Instance.MeetingData.Lock.EnterReadLock();
            try
            {
                MeetingApplication.Instance.MeetingData.UserInfos.TryGetValue(deviceUniqueId.ToLower(), out user);
                // The timestamp is taken inside the lock, so it matches the moment of the lookup.
                serverTimestamp = DateTimeOffset.Now;
            }
            finally
            {
                MeetingApplication.Instance.MeetingData.Lock.ExitReadLock();
            }

            if (user == null)
                return false;

            int? connectionCount;
            if (user.HubDeviceUniqueId != null)
            {
                // With a HubNodeClient the call is forwarded without a server timestamp and
                // without reading the hub's entry.
                if (MeetingApplication.Instance.MeetingData.HubNodeClient != null)
                {
                    MeetingApplication.Instance.MeetingData.HubNodeClient.SetHubInput(
                        user.DeviceUniqueId, pointId, position, isDown, callerUser);
                    return true;
                }

                MeetingUserInfo hubInfo;
                MeetingApplication.Instance.MeetingData.Lock.EnterReadLock();
                try
                {
                    MeetingApplication.Instance.MeetingData.UserInfos.TryGetValue(user.HubDeviceUniqueId.ToLower(), out hubInfo);
                    // The timestamp is refreshed so that it reflects this second lookup and not
                    // the first.
                    serverTimestamp = DateTimeOffset.Now;
                }
                finally
                {
                    MeetingApplication.Instance.MeetingData.Lock.ExitReadLock();
                }

                if (hubInfo == null)
                    return true;

                // connectionCount is null when ConnectionIds is null. The lifted comparison null >
                // 0 is false, so both a null list and an empty list skip the send.
                connectionCount = hubInfo.ConnectionIds?.Count;
                if (connectionCount > 0)
                    Clients.Clients(hubInfo.ConnectionIds).OnSetHubInput(user.DeviceUniqueId, pointId, position, isDown, callerUser, serverTimestamp);

                return true;
            }

            connectionCount = user.ConnectionIds?.Count;
            // Direct input needs a non-empty UserInputRights equal to the caller's id, ignoring
            // case. For example, rights "AB12" with caller "ab12" passes, and empty rights never
            // pass. The hub path above makes no such check.
            if (connectionCount > 0 && !string.IsNullOrEmpty(user.UserInputRights) && string.Equals(callerUser.DeviceUniqueId, user.UserInputRights, StringComparison.OrdinalIgnoreCase))
                Clients.Clients(user.ConnectionIds).OnSetInput(pointId, position, isDown, callerUser, serverTimestamp);

            return true;
        }

        /// <summary>
        /// Follows the same lookup, hub routing and rights rules as SetInput, but carries a key
        /// name instead of a point and position.
        /// </summary>
        public bool SetKey(string key, bool isDown)
        {
            string deviceUniqueId = Context.QueryString[Constants.DeviceUniqueId];
            MeetingUser callerUser = ((MeetingPrincipal)Context.User).MeetingUser;

            DateTimeOffset serverTimestamp;
            MeetingUserInfo user;

            MeetingApplication.Instance.MeetingData.Lock.EnterReadLock();
            try
            {
                MeetingApplication.Instance.MeetingData.UserInfos.TryGetValue(deviceUniqueId.ToLower(), out user);
                serverTimestamp = DateTimeOffset.Now;
            }
            finally
            {
                MeetingApplication.Instance.MeetingData.Lock.ExitReadLock();
            }

            if (user == null)
                return false;

            int? connectionCount;
            if (user.HubDeviceUniqueId != null)
            {
                if (MeetingApplication.Instance.MeetingData.HubNodeClient != null)
                {
                    MeetingApplication.Instance.MeetingData.HubNodeClient.SetHubKey(
                        user.DeviceUniqueId, key, isDown, callerUser);
                    return true;
                }

                MeetingUserInfo hubInfo;
                MeetingApplication.Instance.MeetingData.Lock.EnterReadLock();
                try
                {
                    MeetingApplication.Instance.MeetingData.UserInfos.TryGetValue(user.HubDeviceUniqueId.ToLower(), out hubInfo);
                    serverTimestamp = DateTimeOffset.Now;
                }
                finally
                {
                    MeetingApplication.Instance.MeetingData.Lock.ExitReadLock();
                }

                if (hubInfo == null)
                    return true;

                connectionCount = hubInfo.ConnectionIds?.Count;
                if (connectionCount > 0)
                    Clients.Clients(hubInfo.ConnectionIds).OnSetHubKey(user.DeviceUniqueId, key, isDown, callerUser, serverTimestamp);

                return true;
            }

            connectionCount = user.ConnectionIds?.Count;
            if (connectionCount > 0 && !string.IsNullOrEmpty(user.UserInputRights) && string.Equals(callerUser.DeviceUniqueId, user.UserInputRights, StringComparison.OrdinalIgnoreCase))
                Clients.Clients(user.ConnectionIds).OnSetKey(key, isDown, callerUser, serverTimestamp);

            return true;
        }

        /// <summary>
        /// Builds a snapshot under the read lock, so the list and the timestamp belong to the same
        /// moment. Only devices with no hub and at least one connection are included.
        /// </summary>
        public Tuple<List<MeetingUserInfo>, DateTimeOffset> GetStartedMeeting()
        {
            MeetingApplication.Instance.MeetingData.Lock.EnterReadLock();
            try
            {
                List<MeetingUserInfo> meetingUserInfos = MeetingApplication.Instance.MeetingData.UserInfos.Values
                    .Where(u => u.HubDeviceUniqueId == null && u.ConnectionIds.Count > 0).ToList();
                return new Tuple<List<MeetingUserInfo>, DateTimeOffset>(meetingUserInfos,
                    DateTimeOffset.Now);
            }
            finally
            {
                MeetingApplication.Instance.MeetingData.Lock.ExitReadLock();
            }
        }

        /// <summary>
        /// Direct devices are disconnected in one call, while hub-attached devices are handed to
        /// their hubs. Returns true if at least one disconnect message was sent.
        /// </summary>
        public bool DisconnectUsers(List<string> devicesUniqueIds)
        {
            MeetingConnectionIdentity meetingConnection = (MeetingConnectionIdentity)((MeetingPrincipal)Context.User).Identity;
            bool result = false;

            List<MeetingUserInfo> users = new List<MeetingUserInfo>();
            List<string> localConnectionsIds = new List<string>();

            foreach (string deviceUniqueId in devicesUniqueIds)
            {
                // Null or empty ids are skipped, and so are ids not found in UserInfos.
                if (string.IsNullOrEmpty(deviceUniqueId))
                    continue;

                MeetingUserInfo user;
                // This lookup uses the id exactly as given, with no lowercasing and without taking
                // the lock.
                if (!MeetingApplication.Instance.MeetingData.UserInfos.TryGetValue(deviceUniqueId, out user))
                    continue;
                if (user.HubDeviceUniqueId != null)
                {
                    users.Add(user);
                    continue;
                }

                localConnectionsIds.AddRange(user.ConnectionIds);
            }

            // One Disconnect call covers the pooled connections of all direct devices.
            if (localConnectionsIds.Any())
            {
                Clients.Clients(localConnectionsIds).Disconnect();
                result = true;
            }

            if (users.Any())
            {
                if (MeetingApplication.Instance.MeetingData.HubNodeClient != null)
                {
                    MeetingApplication.Instance.MeetingData.HubNodeClient.DisconnectUsers(users.Select(u => u.DeviceUniqueId).ToList());
                    // Returns true whether or not any direct devices were found.
                    return true;
                }

                // Sends one message per hub. For example, users on hubs H1, H1 and H2 produce two
                // messages: the first lists two device ids and the second lists one. A hub that is
                // not found is skipped and does not set result.
                foreach (IGrouping<string, MeetingUserInfo> userHub in users.GroupBy(u => u.HubDeviceUniqueId))
                {
                    MeetingUserInfo hubInfo;
                    if (!MeetingApplication.Instance.MeetingData.UserInfos.TryGetValue(userHub.Key.ToLower(), out hubInfo))
                        continue;

                    List<string> userDevicesUniqueIds = userHub.Select(d => d.DeviceUniqueId).ToList();
                    Clients.Clients(hubInfo.ConnectionIds).OnDisconnectUsersHub(userDevicesUniqueIds, meetingConnection.User, DateTimeOffset.Now);
                    result = true;
                }
            }

            return result;
        }
    }
}
