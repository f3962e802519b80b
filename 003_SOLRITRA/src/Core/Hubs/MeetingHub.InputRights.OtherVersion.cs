/*
 * Lets a meeting participant hand its input rights to another device or take them back, and tells
 * the affected devices. The assignment is kept in a user record's UserInputRights. Both methods do
 * every lookup and the single write under the meeting's lock and take a server timestamp there,
 * then release the lock before sending any notification. Each notification takes one of three
 * routes: a device with no hub id is reached on its own connections, a hub-attached device is
 * reached through HubNodeClient when one exists, and otherwise through the connections of its hub
 * device's record.
 */
using Microsoft.AspNet.SignalR.Hubs;
using Microsoft.AspNet.SignalR;
using SOLRITRA.Core.Common;
using SOLRITRA.Core.Entities;
using System;
using System.Linq;

namespace SOLRITRA.Core.Hubs
{
    public partial class MeetingHub : Hub<IMeetingClient>,
        IMeetingHub
    {

        /// <summary>
        /// Points the caller's UserInputRights at the given device and notifies the previous holder
        /// and the new one. Example: caller A holds "B" and passes "C"; A's record now holds C's
        /// id, B gets a removal, C gets a grant, and the result is true.
        /// </summary>
        public bool GiveUserHubInputRights(
            string deviceUniqueId)
        {

            var meetingData = this.Context.GetMeetingData();
            var callerUser = this.Context.GetCheckedMeetingUser();
            var result = false;

            // These stay null when nothing changes, and the notification code after the lock tests
            // them to decide what to send.
            MeetingUserInfo userInfo = null;
            MeetingUserInfo oldUserInfo = null;
            DateTimeOffset serverTimestamp = default(DateTimeOffset);

            // The checks run as a reader, and only the single assignment below escalates to the
            // write lock.
            meetingData.Lock.EnterUpgradeableReadLock();
            try
            {
                MeetingUserInfo callerUserInfo = null;

                // Goes on only when both records exist, the caller is not attached through a hub,
                // and the target differs from the current holder ignoring case. Passing "b" while
                // "B" holds the rights changes nothing and returns false. Ids are lowercased
                // before TryGetValue, as in every lookup in this file.
                if (meetingData.UserInfos.TryGetValue(
                        deviceUniqueId.ToLower(),
                        out userInfo) &&
                    meetingData.UserInfos.TryGetValue(
                        callerUser.DeviceUniqueId.ToLower(),
                        out callerUserInfo) &&
                    callerUserInfo.HubDeviceUniqueId == null &&
                    !string.Equals(
                        callerUserInfo.UserInputRights,
                        userInfo.DeviceUniqueId,
                        StringComparison.OrdinalIgnoreCase))
                {
                    // Read before the write so the previous holder can still be found and told
                    // that it lost the rights.
                    var oldHubUserDeviceUniqueId = callerUserInfo.UserInputRights;


                    meetingData.Lock.EnterWriteLock();
                    try
                    {
                        // Stores the record's own DeviceUniqueId rather than the argument, so the
                        // casing matches the stored record.
                        callerUserInfo.UserInputRights = userInfo.DeviceUniqueId;
                    }
                    finally
                    {
                        meetingData.Lock.ExitWriteLock();
                    }

                    // With no previous holder, oldUserInfo stays null and only the new holder is
                    // notified.
                    if (!string.IsNullOrEmpty(oldHubUserDeviceUniqueId))
                    {
                        meetingData.UserInfos.TryGetValue(
                            oldHubUserDeviceUniqueId.ToLower(),
                            out oldUserInfo
                        );
                    }
                }
                else
                {
                    // TryGetValue may already have filled userInfo even though a later condition
                    // failed; clearing it suppresses the grant notification below.
                    userInfo = null;
                }

                // Taken before the lock is released and sent with the notifications; the routes
                // through a hub record replace it with a fresh value.
                serverTimestamp = DateTimeOffset.Now;
            }
            finally
            {
                meetingData.Lock.ExitUpgradeableReadLock();
            }

            // Runs only after the lock is released, so no client or hub-node call is made while
            // the lock is held.
            if (oldUserInfo != null)
            {
                if (oldUserInfo.HubDeviceUniqueId == null)
                {
                    // A device with no open connections is skipped without error.
                    if (oldUserInfo.ConnectionIds?.Any() == true)
                    {
                        Clients
                            .Clients(oldUserInfo.ConnectionIds)
                            .OnRemoveUserInputRights(callerUser, serverTimestamp);
                    }
                }
                else if (meetingData.HubNodeClient != null)
                {
                    // The removal is forwarded with the device id, and no timestamp is passed on
                    // this route.
                    meetingData.HubNodeClient.RemoveUserHubInputRights(
                        oldUserInfo.DeviceUniqueId,
                        callerUser);
                }
                else
                {
                    // Without a HubNodeClient, the hub device's own record is read under a read
                    // lock, and the message goes to its connections naming the attached device.
                    MeetingUserInfo hubNodeUserInfo = null;

                    meetingData.Lock.EnterReadLock();
                    try
                    {
                        meetingData.UserInfos.TryGetValue(
                            oldUserInfo.HubDeviceUniqueId.ToLower(),
                            out hubNodeUserInfo
                        );

                        serverTimestamp = DateTimeOffset.Now;
                    }
                    finally
                    {
                        meetingData.Lock.ExitReadLock();
                    }

                    if (hubNodeUserInfo?.ConnectionIds?.Any() == true)
                    {
                        Clients
                            .Clients(hubNodeUserInfo.ConnectionIds)
                            .OnRemoveUserHubInputRights(oldUserInfo.DeviceUniqueId,
                            callerUser,
                            serverTimestamp);
                    }
                }

                // Set even when no connection was found, because the assignment has already
                // changed.
                result = true;
            }

            // Null here means the checks failed; oldUserInfo is then null as well, so result is
            // false.
            if (userInfo == null)
            {
                return result;
            }

            // The same three routes as above, now announcing the grant to the new holder.
            if (userInfo.HubDeviceUniqueId == null)
            {
                if (userInfo.ConnectionIds?.Any() == true)
                {
                    Clients
                        .Clients(userInfo.ConnectionIds)
                        .OnGiveUserInputRights(callerUser, serverTimestamp);
                }
            }
            else if (meetingData.HubNodeClient != null)
            {
                meetingData.HubNodeClient.GiveUserHubInputRights(
                    userInfo.DeviceUniqueId,
                    callerUser);
            }
            else
            {
                MeetingUserInfo hubNodeUserInfo = null;

                meetingData.Lock.EnterReadLock();
                try
                {
                    meetingData.UserInfos.TryGetValue(
                        userInfo.HubDeviceUniqueId.ToLower(),
                        out hubNodeUserInfo
                    );

                    serverTimestamp = DateTimeOffset.Now;
                }
                finally
                {
                    meetingData.Lock.ExitReadLock();
                }

                if (hubNodeUserInfo?.ConnectionIds?.Any() == true)
                {
                    Clients
                        .Clients(hubNodeUserInfo.ConnectionIds)
                        .OnGiveUserHubInputRights(userInfo.DeviceUniqueId,
                        callerUser,
                        serverTimestamp);
                }
            }

            return true;
        }

        /// <summary>
        /// Clears the assignment stored on the named device's record, not on the caller's record.
        /// It notifies the device that held the rights and then the owner of the record. This
        /// method makes no check on the caller.
        /// </summary>
        public bool RemoveUserHubInputRights(
            string deviceUniqueId)
        {
            var meetingData = this.Context.GetMeetingData();
            var callerUser = this.Context.GetCheckedMeetingUser();
            var result = false;

            MeetingUserInfo userInfo = null;
            MeetingUserInfo hubUserInfo = null;
            DateTimeOffset serverTimestamp = default(DateTimeOffset);

            meetingData.Lock.EnterUpgradeableReadLock();
            try
            {
                if (meetingData.UserInfos.TryGetValue(
                    deviceUniqueId.ToLower(),
                    out userInfo))
                {
                    // This is the id of the device that received rights from this record.
                    string hubDeviceUniqueId = userInfo.UserInputRights;

                    // When the value is empty, nothing is written and hubUserInfo stays null.
                    if (!string.IsNullOrEmpty(hubDeviceUniqueId))
                    {
                        meetingData.Lock.EnterWriteLock();
                        try
                        {
                            userInfo.UserInputRights = null;
                        }
                        finally
                        {
                            meetingData.Lock.ExitWriteLock();
                        }


                        // If this finds nothing, no removal is sent to that device, but the owner
                        // is still notified below.
                        meetingData.UserInfos.TryGetValue(
                            hubDeviceUniqueId.ToLower(),
                            out hubUserInfo
                        );
                    }
                }

                // The timestamp is taken whether or not the record was found.
                serverTimestamp = DateTimeOffset.Now;
            }
            finally
            {
                meetingData.Lock.ExitUpgradeableReadLock();
            }

            // The same three routes as in GiveUserHubInputRights, telling the former holder that
            // its rights are gone.
            if (hubUserInfo != null)
            {
                if (hubUserInfo.HubDeviceUniqueId == null)
                {
                    if (hubUserInfo.ConnectionIds?.Any() == true)
                    {
                        Clients
                            .Clients(hubUserInfo.ConnectionIds)
                            .OnRemoveUserInputRights(callerUser, serverTimestamp);
                    }
                }
                else if (meetingData.HubNodeClient != null)
                {
                    meetingData.HubNodeClient.RemoveUserHubInputRights(
                        hubUserInfo.DeviceUniqueId,
                        callerUser);
                }
                else
                {
                    MeetingUserInfo hubNodeUserInfo = null;

                    meetingData.Lock.EnterReadLock();
                    try
                    {
                        meetingData.UserInfos.TryGetValue(
                            hubUserInfo.HubDeviceUniqueId.ToLower(),
                            out hubNodeUserInfo
                        );

                        serverTimestamp = DateTimeOffset.Now;
                    }
                    finally
                    {
                        meetingData.Lock.ExitReadLock();
                    }

                    if (hubNodeUserInfo?.ConnectionIds?.Any() == true)
                    {
                        Clients
                            .Clients(hubNodeUserInfo.ConnectionIds)
                            .OnRemoveUserHubInputRights(hubUserInfo.DeviceUniqueId,
                            callerUser,
                            serverTimestamp);
                    }
                }

                // Set even when no connection was found, because the assignment has already been
                // cleared.
                result = true;
            }

            // Ends here when the record is missing or belongs to the caller. This comparison is
            // ordinal and case-sensitive, unlike the lookups. The check is reached even when the
            // record had no rights to clear.
            if (userInfo == null ||
                string.Equals(userInfo.DeviceUniqueId, callerUser?.DeviceUniqueId))
            {
                return result;
            }

            // The owner gets OnRemoveUserInputRights directly, or the hub variant by one of the
            // two hub routes.
            if (userInfo.HubDeviceUniqueId == null)
            {
                if (userInfo.ConnectionIds?.Any() == true)
                {
                    Clients
                        .Clients(userInfo.ConnectionIds)
                        .OnRemoveUserInputRights(callerUser, serverTimestamp);
                }
            }
            else if (meetingData.HubNodeClient != null)
            {
                meetingData.HubNodeClient.RemoveUserHubInputRights(
                    userInfo.DeviceUniqueId,
                    callerUser);
            }
            else
            {
                MeetingUserInfo hubNodeUserInfo = null;

                meetingData.Lock.EnterReadLock();
                try
                {
                    meetingData.UserInfos.TryGetValue(
                        userInfo.HubDeviceUniqueId.ToLower(),
                        out hubNodeUserInfo
                    );

                    serverTimestamp = DateTimeOffset.Now;
                }
                finally
                {
                    meetingData.Lock.ExitReadLock();
                }

                if (hubNodeUserInfo?.ConnectionIds?.Any() == true)
                {
                    Clients
                        .Clients(hubNodeUserInfo.ConnectionIds)
                        .OnRemoveUserHubInputRights(userInfo.DeviceUniqueId,
                        callerUser,
                        serverTimestamp);
                }
            }

            // Returns true whenever the record exists and is not the caller's, even when nothing
            // was cleared.
            return true;
        }
    }
}
