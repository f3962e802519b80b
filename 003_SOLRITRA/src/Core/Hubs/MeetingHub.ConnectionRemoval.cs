/*
 * Removes a dropped SignalR connection from every meeting that lists it. Participant entries left
 * with no connections are dropped, together with the devices attached through them, and the rest
 * of each meeting's group is told. A meeting is deleted once it has no connections left. The file
 * also clears all meetings and relays input-rights requests between devices. Meeting state lives
 * in the shared meetingsData dictionary guarded by meetingsLock, with a per-meeting Lock inside
 * each MeetingData, and RemoveConnectionFromMeeting takes the global lock before any meeting's own
 * lock.
 */
namespace SOLRITRA.Core.Hubs
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.CompilerServices;
    using System.Threading;
    using Common;
    using Entities;
    using Extensions;
    using HubsNode;
    using Microsoft.AspNet.SignalR;
    using Microsoft.AspNet.SignalR.Hubs;

    public partial class MeetingHub : Hub<IMeetingClient>, IMeetingHub
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void RemoveConnectionFromMeeting(string connectionId)
        {
            // The upgradeable read lock is held for the whole scan so this thread can later
            // upgrade to write mode to delete an empty meeting; only one thread at a time can hold
            // upgradeable mode, so two calls of this method run one after the other.
            meetingsLock.EnterUpgradeableReadLock();
            try
            {
                // Iterates a copy of the keys, so meetings removed inside the loop do not disturb
                // the enumeration.
                foreach (var meetingId in meetingsData.Keys.ToList())
                {

                    MeetingData meetingData;
                    bool connectionRemoved = false;
                    var connectionCount = 0;


                    // A meeting removed by another thread between the snapshot and this lookup is
                    // skipped.
                    if (!meetingsData.TryGetValue(meetingId, out meetingData)) { continue; }

                    meetingData.Lock.EnterUpgradeableReadLock();
                    try
                    {
                        // Finds every entry that lists this connection, compared ignoring case;
                        // the list is materialized so the dictionary can be changed below.
                        var meetingUsers = meetingData.UserInfos?
                            .Where(userInfo => userInfo.Value.ConnectionIds.Any(item => string.Equals(item, connectionId, StringComparison.OrdinalIgnoreCase)))
                            .ToList();

                        if (meetingUsers != null && meetingUsers.Any())
                        {
                            // Write mode is entered only when something will change, so meetings
                            // that do not hold this connection are only read.
                            meetingData.Lock.EnterWriteLock();
                            try
                            {
                                List<string> deviceIdsToRemove = new List<string>();

                                foreach (KeyValuePair<string, MeetingUserInfo> meetingUser in meetingUsers)
                                {
                                    meetingUser.Value.ConnectionIds.RemoveAll(item => string.Equals(item, connectionId, StringComparison.OrdinalIgnoreCase));

                                    // An entry that still has other connections stays; only
                                    // entries left with none are removed.
                                    if (meetingUser.Value.ConnectionIds.Any()) { continue; }

                                    deviceIdsToRemove.Add(meetingUser.Key);

                                    // Detaches the removed device from whichever entry lists it as
                                    // a connected device; when none does, FirstOrDefault yields a
                                    // default pair whose Value is null.
                                    var ownerInfo = meetingData.UserInfos
                                        .FirstOrDefault(userInfo => userInfo.Value.ConnectedDevicesUniqueIds.Contains(meetingUser.Key))
                                        .Value;
                                    if (ownerInfo != null)
                                    {
                                        ownerInfo.ConnectedDevicesUniqueIds.Remove(meetingUser.Key);
                                    }

                                    // Devices attached through the removed entry are removed with
                                    // it, even if they still have connections of their own.
                                    if (meetingUser.Value.ConnectedDevicesUniqueIds.Any())
                                    {
                                        deviceIdsToRemove.AddRange(meetingUser.Value.ConnectedDevicesUniqueIds);
                                    }
                                }

                                // The list can hold an id twice, for example when device B is
                                // attached to A and both lost this connection; the second
                                // TryRemove fails and is skipped.
                                foreach (var deviceUniqueId in deviceIdsToRemove)
                                {
                                    MeetingUserInfo removedUserInfo;
                                    if (!meetingData.UserInfos.TryRemove(deviceUniqueId, out removedUserInfo)) { continue; }

                                    // Hub entries are removed silently, with no disconnect notice
                                    // and no poll check.
                                    if (removedUserInfo.IsHub) { continue; }

                                    string[] connectionIds;

                                    // The second argument to Group lists connections to exclude:
                                    // always the dropped connection, plus the calling connection
                                    // when there is one and it differs.
                                    if (string.IsNullOrEmpty(this.Context?.ConnectionId) || connectionId == this.Context.ConnectionId)
                                    {
                                        connectionIds = new string[] { connectionId };
                                    }
                                    else
                                    {
                                        connectionIds = new string[] { connectionId, this.Context.ConnectionId };
                                    }

                                    // Group names are the meeting Guid in lower case.
                                    this.Clients.Group(meetingData.ID.ToString().ToLower(), connectionIds).OnUserDisconnect(deviceUniqueId, DateTimeOffset.Now);

                                    // A poll created by the removed device, compared ignoring
                                    // case, is stopped for the group and cleared.
                                    if (string.Equals(meetingData.CurrentPoll?.CreatedByDeviceUniqueId, deviceUniqueId, StringComparison.OrdinalIgnoreCase))
                                    {
                                        this.Clients.Group(meetingData.ID.ToString().ToLower(), connectionIds).OnStopPoll(meetingData.CurrentPoll.PollId, removedUserInfo, DateTimeOffset.Now);
                                        meetingData.CurrentPoll = null;
                                    }
                                }
                            }
                            finally
                            {
                                meetingData.Lock.ExitWriteLock();
                            }

                            connectionRemoved = true;
                            // Counted after the write lock is released, so the total reflects the
                            // removals just made; entries left with one and two connections give
                            // 3.
                            connectionCount = meetingData.UserInfos?.Sum(cc => cc.Value.ConnectionIds.Count) ?? 0;
                        }
                    }
                    finally
                    {
                        meetingData.Lock.ExitUpgradeableReadLock();
                    }

                    if (!connectionRemoved) { continue; }

                    if (meetingData.HubNodeClient != null)
                    {
                        // This call, EndMeeting and Telemetry run after the meeting lock is
                        // released; EndMeeting and Telemetry are started without awaiting them.
                        meetingData.HubNodeClient.RemoveUserHub(connectionId);
                    }

                    this.EndMeeting(connectionId).Forget();

                    this.Telemetry(TelemetryKeys.CON_END,
                        new List<KeyValuePair<string, object>>
                        {
                            new KeyValuePair<string, object>("MeetingId", meetingId),
                            new KeyValuePair<string, object>("ConnectionId", connectionId),
                        }).Forget();

                    // Only a meeting left with zero connections is considered for deletion.
                    if (connectionCount != 0) { continue; }

                    // Upgrades the global lock held since the start, which is allowed because this
                    // thread holds it in upgradeable mode.
                    meetingsLock.EnterWriteLock();
                    try
                    {
                        meetingData.Lock.EnterReadLock();
                        try
                        {
                            // Counts again because the meeting lock was released after the first
                            // count; the meeting is removed and disposed only if the total is
                            // still zero.
                            connectionCount = meetingData.UserInfos?.Sum(cc => cc.Value.ConnectionIds.Count) ?? 0;
                        }
                        finally
                        {
                            meetingData.Lock.ExitReadLock();
                        }

                        MeetingData removedMeetingData;
                        if (connectionCount == 0 && meetingsData.TryRemove(meetingId, out removedMeetingData))
                        {
                            removedMeetingData?.Dispose();
                        }
                    }
                    finally
                    {
                        meetingsLock.ExitWriteLock();
                    }
                }
            }
            finally
            {
                meetingsLock.ExitUpgradeableReadLock();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void RemoveAllMeetingData()
        {
            // Keys are copied before the write lock is taken; each meeting still present is
            // removed and disposed under the lock.
            List<Guid> keys = meetingsData.Keys.ToList();

            meetingsLock.EnterWriteLock();
            try
            {
                foreach (var meetingId in keys)
                {
                    MeetingData meetingData;
                    if (!meetingsData.TryRemove(meetingId, out meetingData)) { continue; }
                    meetingData.Dispose();
                }

                // Started without awaiting, while the write lock is still held.
                MeetingHub.TrackClearAllConnectionsAsync().Forget();
            }
            finally
            {
                meetingsLock.ExitWriteLock();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool AskUserInputRights(string deviceUniqueId)
        {
            try
            {
                if (!string.IsNullOrEmpty(deviceUniqueId))
                {
                    // The meeting and the caller both come from this connection's
                    // MeetingConnectionIdentity.
                    var connectionIdentity = (this.Context.User.Identity as MeetingConnectionIdentity);

                    return InternalAskUserInputRights(this.Clients, connectionIdentity.MeetingId, deviceUniqueId, connectionIdentity.User);
                }
                else
                {
                    // An empty id returns false at once; an exception is logged and also gives
                    // false.
                    return false;
                }
            }
            catch (Exception ex) { ServiceLocator.Default.Resolve<ISiteLogger>()?.Error(ex); }

            return false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool AskUserHubInputRights(string deviceUniqueId, MeetingUser callerUser)
        {
            try
            {
                if (string.IsNullOrEmpty(deviceUniqueId)) { return false; }

                var connectionIdentity = (this.Context.User.Identity as MeetingConnectionIdentity);

                // Runs with an empty action, so only the checks ExecuteUserReadAction makes with
                // the identity and "Hub" matter; an UnauthorizedAccessException ends the call with
                // false and is not logged.
                ExecuteUserReadAction(connectionIdentity, meetingData => { }, new string[] { "Hub" });

                // Unlike AskUserInputRights, the caller is the callerUser passed in, not the
                // connection's own user.
                return InternalAskUserInputRights(this.Clients, connectionIdentity.MeetingId, deviceUniqueId, callerUser);
            }
            catch (UnauthorizedAccessException) { }
            catch (Exception ex) { ServiceLocator.Default.Resolve<ISiteLogger>()?.Error(ex); }

            return false;
        }

        /// <summary>
        /// Returns true when some participant owns the given device, whether or not rights are
        /// granted now. If that owner already confirmed input rights earlier, control is given at
        /// once to the caller's device without a new confirmation; else the owner is asked.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool InternalAskUserInputRights(
            IHubConnectionContext<IMeetingClient> clients,
            Guid meetingId,
            string deviceUniqueId,
            MeetingUser callerUser)
        {
            if (string.IsNullOrEmpty(deviceUniqueId))
            {
                return false;
            }

            MeetingUserInfo userToCall = null;
            bool userIsAlreadyConfirmed = false;

            ExecuteMeetingAction(
                meetingId,
                meetingData =>
                {
                    // Takes the first entry whose connected devices include the requested device
                    // as the owner; results go to captured locals so the client calls below run
                    // after ExecuteMeetingAction returns.
                    var meetingUser = meetingData.UserInfos
                        .Select(userInfo => new KeyValuePair<string, MeetingUserInfo>(key: userInfo.Key, value: userInfo.Value))
                        .FirstOrDefault(userInfo => userInfo.Value.ConnectedDevicesUniqueIds.Contains(deviceUniqueId));
                    if (meetingUser.Value != null)
                    {
                        userToCall = meetingUser.Value;
                        // The owner counts as confirmed when its stored UserInputRights equals the
                        // caller's device id, ignoring case.
                        userIsAlreadyConfirmed = string.Equals(meetingUser.Value.UserInputRights, callerUser.DeviceUniqueId, StringComparison.OrdinalIgnoreCase);
                    }
                },
                false);

            if (userToCall != null)
            {
                if (userIsAlreadyConfirmed)
                {
                    // The result of the grant is not used; the method reports true because an
                    // owner was found.
                    InternalGiveUserInputRights(clients, meetingId, callerUser.DeviceUniqueId, userToCall);
                }
                else if (userToCall.ConnectionIds?.Count > 0)
                {
                    // The owner is the hub node the device is connected through; it asks its
                    // device to confirm.
                    clients.Clients(userToCall.ConnectionIds).OnAskUserHubInputRights(deviceUniqueId, callerUser, DateTimeOffset.Now);
                }
                // True also when the owner has no connections and nothing is sent.
                return true;
            }

            return false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool GiveUserInputRights(string deviceUniqueId)
        {
            try
            {
                if (!string.IsNullOrEmpty(deviceUniqueId))
                {
                    var connectionIdentity = (this.Context.User.Identity as MeetingConnectionIdentity);

                    // Returns whatever InternalGiveUserInputRights reports for the identity's
                    // meeting and user; an empty id or a logged exception gives false.
                    return InternalGiveUserInputRights(
                        this.Clients,
                        connectionIdentity.MeetingId,
                        deviceUniqueId,
                        connectionIdentity.User);
                }

                return false;
            }
            catch (Exception ex) { ServiceLocator.Default.Resolve<ISiteLogger>()?.Error(ex); }

            return false;
        }
    }
}
