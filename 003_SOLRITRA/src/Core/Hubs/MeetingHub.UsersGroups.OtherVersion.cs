/*
 * Handles the SignalR lifecycle and meeting-level calls for a meeting hub: connecting and
 * disconnecting clients, group membership, extension broadcasts, read-only switching, user
 * confirmation against a hub node, input-rights requests, files and permissions. All of them share
 * the meeting state held by MeetingManager.Instance, mostly through ExecActionWithMeetingData, and
 * its UserInfos dictionary keyed by device id strings. SignalR group names are the meeting id
 * followed by the logical group name, so the same logical group stays separate per meeting. On
 * disconnect, the meeting-end record is built inside the meeting-data callback, but meeting
 * removal runs only after that callback and the hub-node cleanup have finished.
 */
using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Hubs;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using SOLRITRA.Core.Enums;
using NLog;
using SOLRITRA.Core.Entities;
using SOLRITRA.Core.Helpers;

namespace SOLRITRA.Core.Hubs {
    public partial class MeetingHub : Hub<IMeetingClient>, IMeetingHub {

        #region OnConnected / OnDisconnected

        /// <summary>
        /// Runs once per new connection: logs the user, marks activity, joins groups, records the
        /// connection on the user's hub entry and then reports the user to the hub node client when
        /// one exists.
        /// </summary>
        public override async Task OnConnected() {
            var meetingUser = this.Context.User as MeetingUser;
            var hubDeviceUniqueId = meetingUser.HubDeviceUniqueId;

            Logger.Info($"User [{meetingUser.UserNickname}] of the type: {Enum.GetName(typeof(UserType), meetingUser.Type)}.");

            MeetingManager.Instance.UpdateActivity();

            await base.OnConnected(); // Call the OnConnected method on the base class.

            // Server-type connections are kept out of the all-users and role groups, so broadcasts
            // to those groups never reach them.
            if (!(meetingUser.Type is UserType.Server)) {
                await GroupAddAsync(Constants.GROUPS.ALL_USERS, connectionId: this.Context.ConnectionId);
                // The whole Roles value is used as a single group name, prefixed with the meeting
                // id like every other group.
                await GroupAddAsync(meetingUser.Roles, connectionId: this.Context.ConnectionId);
            }

            MeetingManager.Instance.ExecActionWithMeetingData(meetingData => {
                meetingData.MeetingLastActivity = DateTimeOffset.Now;
                // Only an existing hub entry is updated; a user with no hub id, or whose hub id is
                // not yet in UserInfos, just refreshes the activity time.
                if (string.IsNullOrEmpty(hubDeviceUniqueId) || !meetingData.UserInfos.ContainsKey(hubDeviceUniqueId))
                    return;

                var connectionId = this.Context.ConnectionId;
                // Because of the preceding ContainsKey check, this normally takes the update path;
                // the add factory only runs if the entry is gone by the time AddOrUpdate executes.
                meetingData.UserInfos.AddOrUpdate(
                    hubDeviceUniqueId,
                    k => {
                        meetingUser.ConnectedDevicesUniqueIds = new List<string> { hubDeviceUniqueId };
                        return new MeetingUserInfo(meetingUser, hubDeviceUniqueId);
                    },
                    (k, v) => {
                        // Connection ids are compared case-insensitively so a repeated connect
                        // does not add the same id twice.
                        if (!v.ConnectionIds.Contains(connectionId, StringComparer.OrdinalIgnoreCase)) {
                            v.ConnectionIds.Add(connectionId);
                        }
                        v.HubDeviceUniqueId = hubDeviceUniqueId;
                        // Roles are copied from the current principal on every connect, so the
                        // entry follows the latest roles of whoever connected last.
                        v.Roles = meetingUser.Roles;
                        return v;
                    }
                );
            });

            // send message to HUB
            var hubNodeClient = MeetingManager.Instance.MeetingData?.HubNodeClient;
            // Null-conditional: when there is no meeting data or no hub node client, nothing is
            // sent.
            hubNodeClient?.AddUserHub(meetingUser, this.Context.ConnectionId, meetingUser.DeviceUniqueId);
        }

        /// <summary>
        /// Mirrors OnConnected: leaves groups, updates UserInfos, notifies clients, detaches from
        /// the hub node and, if no writer remains and a slide widget exists, ends the meeting.
        /// </summary>
        public override async Task OnDisconnected(bool stopCalled) {
            string hubDeviceUniqueId;
            var meetingUser = this.Context.User as MeetingUser;

            Logger.Info($"Disconnecting device [{meetingUser.DeviceUniqueId}]...");

            MeetingManager.Instance.UpdateActivity();

            await base.OnDisconnected(stopCalled);

            if (!(meetingUser.Type is UserType.Server)) {
                await GroupRemoveAsync(Constants.GROUPS.ALL_USERS, connectionId: this.Context.ConnectionId);
                await GroupRemoveAsync(meetingUser.Roles, connectionId: this.Context.ConnectionId);
            }

            // Filled inside the callback but used after it, so TryToRemoveMeeting runs outside
            // ExecActionWithMeetingData.
            MeetingEnd meetingEnd = null;
            MeetingManager.Instance.ExecActionWithMeetingData(meetingData => {
                // A disconnecting hub removes its own entry, which is keyed by its own
                // DeviceUniqueId.
                if (meetingUser.IsHub) { // hub logoff, so all users not connected to the node, need to be deleted
                    hubDeviceUniqueId = meetingUser.DeviceUniqueId;
                    meetingData.UserInfos.TryRemove(hubDeviceUniqueId, out _);
                } else {
                    // A regular user only detaches its connection from the hub's entry. With
                    // ConnectionIds [a, b], disconnecting a leaves [b]; disconnecting b leaves an
                    // empty list and the entry is removed.
                    hubDeviceUniqueId = meetingUser.HubDeviceUniqueId;
                    if (string.IsNullOrEmpty(hubDeviceUniqueId) || !meetingData.UserInfos.ContainsKey(hubDeviceUniqueId))
                        return;

                    var userInfoToUpdate = meetingData.UserInfos[hubDeviceUniqueId];
                    if (userInfoToUpdate.ConnectionIds.Contains(this.Context.ConnectionId, StringComparer.OrdinalIgnoreCase))
                        userInfoToUpdate.ConnectionIds.Remove(this.Context.ConnectionId);
                    if (userInfoToUpdate.ConnectionIds.Count == 0)
                        meetingData.UserInfos.TryRemove(hubDeviceUniqueId, out _);
                    // Operates on the local reference, so it also runs when the entry was just
                    // taken out of the dictionary.
                    userInfoToUpdate.ConnectedDevicesUniqueIds.Remove(meetingUser.DeviceUniqueId);
                }

                meetingData.MeetingLastActivity = DateTimeOffset.Now;

                // The meeting ends only when no writer entry remains and a slide layout exists;
                // without the slide element no MeetingEnd is created.
                var possibleUsers = meetingData.UserInfos.Where(u => u.Value.IsWriter).ToList();
                if (possibleUsers.Count == 0 && meetingData.ElementLayouts.ContainsKey(WIDGET.SLIDE_IDENTIFIER)) { // meeting end
                    var slideElement = meetingData.ElementLayouts[WIDGET.SLIDE_IDENTIFIER];

                    // Captures the meeting identity, folder, timing, current slide PDF and
                    // position and the live stream key for TryToRemoveMeeting.
                    meetingEnd = new MeetingEnd() {
                        Meeting = meetingData.Meeting,
                        OriginalgMeetingId = meetingData.OriginalMeetingId,
                        FolderPath = meetingData.FolderPath,
                        DateStart = meetingData.MeetingStart,
                        LastActivity = meetingData.MeetingLastActivity,
                        SlidePath = ((SlideData)slideElement.Value).CurrentPdf,
                        CurrentSlide = ((SlideData)slideElement.Value).Position,
                        StreamKey = meetingData.LiveStreamKey
                    };
                }

                // Other clients learn of a hub leaving through OnHubDisconnected; a user leaving
                // is broadcast to everyone, including this connection.
                if (meetingUser.IsHub)
                    Clients.Others.OnHubDisconnected();
                else
                    Clients.All.OnUserRemoved(meetingUser);
            });

            if (meetingUser.IsHub)
                Logger.Info($"Hub [{meetingUser.DeviceUniqueId}] disconnected.");
            else {
                Logger.Info($"User [{meetingUser.UserNickname}] disconnected.");

                // Hub-node failures are logged and swallowed, so the meeting-end step below still
                // runs.
                try {
                    // remove user from hub
                    var hubNodeClient = MeetingManager.Instance.MeetingData?.HubNodeClient;
                    var result = hubNodeClient?.RemoveUserHub(this.Context.ConnectionId);
                    // A null result means no hub node client was available; a false Status means
                    // the node did not remove the connection.
                    if (result == null || !result.Status) {
                        Logger.Info($"User [{meetingUser.UserNickname}] not removed from hub because it was not added before.");
                    } else {
                        Logger.Info($"User [{meetingUser.UserNickname}] removed from hub.");
                    }
                } catch (Exception e) {
                    Logger.Error($"Error when removing a user from hub: {e.ToString()}");
                }
            }

            if (meetingEnd != null)
                MeetingManager.Instance.TryToRemoveMeeting(meetingEnd);
        }

        #endregion

        #region GroupAddAsync / GroupRemoveAsync

        /// <summary>
        /// Falls back to the caller's connection when none is given. For a meeting id of 42 and
        /// group name Writers, the SignalR group is 42Writers.
        /// </summary>
        public Task GroupAddAsync(string groupName, string connectionId = null) {
            return Groups.Add(string.IsNullOrEmpty(connectionId) ? this.Context.ConnectionId : connectionId, $"{MeetingManager.Instance.MeetingId}{groupName}");
        }

        /// <summary>
        /// Must build the same prefixed name as GroupAddAsync, or the connection would stay in the
        /// group.
        /// </summary>
        public Task GroupRemoveAsync(string groupName, string connectionId = null) {
            return Groups.Remove(string.IsNullOrEmpty(connectionId) ? this.Context.ConnectionId : connectionId, $"{MeetingManager.Instance.MeetingId}{groupName}");
        }

        #endregion

        #region Extension functions

        /// <summary>
        /// Callable only by connections in the extension-functions role; relays an arbitrary client
        /// method name and arguments to every client.
        /// </summary>
        [Authorize(Roles = Constants.GROUPS.EXTENSION_FUNCTIONS)]
        public void ExtensionBroadcastAll(string methodName, params object[] args) {
            // Interpolating args calls the array's ToString, so the log records the array type
            // rather than the individual argument values.
            LogMessageFromExtension($"ExtensionBroadcastAll({methodName}, {args.ToString()})");
            Clients.All.OnExtensionFunctionBroadcast(methodName, args);
        }

        [Authorize(Roles = Constants.GROUPS.EXTENSION_FUNCTIONS)]
        public void ExtensionBroadcastGroup(string groupName, string methodName, params object[] args) {
            LogMessageFromExtension($"ExtensionBroadcastGroup({groupName}, {methodName}, {args.ToString()})");
            // The group name is used as given, without the meeting id prefix that GroupAddAsync
            // adds.
            Clients.Group(groupName).OnExtensionFunctionBroadcast(methodName, args);
        }

        [Authorize(Roles = Constants.GROUPS.EXTENSION_FUNCTIONS)]
        public void ExtensionCallClientMethod(List<string> connectionIds, string methodName, params object[] args) {
            LogMessageFromExtension($"ExtensionCallClientMethod({connectionIds.ToString()}, {methodName}, {args.ToString()})");
            // Targets exact connection ids, regardless of group membership.
            Clients.Clients(connectionIds).OnExtensionFunctionBroadcast(methodName, args);
        }

        private void LogMessageFromExtension(string msg) {
            Logger.Info($"[EXTENSION] - {msg}");
        }

        #endregion

        #region Read only

        /// <summary>
        /// Tells every other client that the meeting is read-only, then removes the first
        /// connection of each writer entry from this meeting's writers group.
        /// </summary>
        [Authorize(Roles = Constants.GROUPS.WRITERS)]
        public void SwitchToReadOnly() {
            MeetingManager.Instance.ExecActionWithMeetingData(d => {
                Clients.Others.OnReadOnlySwitched();
                var users = d.UserInfos.Values.Where(u => u.IsWriter);
                foreach (var um in users)
                    Groups.Remove(um.ConnectionIds.First(), $"{MeetingManager.Instance.MeetingId}{Constants.GROUPS.WRITERS}");
            });
        }

        /// <summary>
        /// Reverse of SwitchToReadOnly: notifies others and adds the first connection of each
        /// non-writer entry to the writers group.
        /// </summary>
        [Authorize(Roles = Constants.GROUPS.WRITERS)]
        public void SwitchToWriter() {
            MeetingManager.Instance.ExecActionWithMeetingData(d => {
                Clients.Others.OnWriterSwitched();
                var users = d.UserInfos.Values.Where(u => !u.IsWriter);
                foreach (var um in users)
                    Groups.Add(um.ConnectionIds.First(), $"{MeetingManager.Instance.MeetingId}{Constants.GROUPS.WRITERS}");
            });
        }

        #endregion

        #region Users

        /// <summary>
        /// Confirms the calling device: pins its entry to the current connection, then, with a hub
        /// node client, checks the user, registers the user and groups on the node and renews a
        /// meeting close to expiry.
        /// </summary>
        public void ConfirmUser() {
            string hubDeviceUniqueId = default;
            MeetingUser meetingUser = default;
            MeetingManager.Instance.ExecActionWithMeetingData(meetingData => {
                meetingUser = this.Context.User as MeetingUser;
                hubDeviceUniqueId = meetingUser.HubDeviceUniqueId;
                // Nothing is done unless the caller's hub id is already a key in UserInfos.
                if (string.IsNullOrEmpty(hubDeviceUniqueId) || !meetingData.UserInfos.ContainsKey(hubDeviceUniqueId))
                    return;
                Logger.Info($"User with deviceId [{meetingUser.DeviceUniqueId}]  has been confirmed with success.");
                // Finds the entry by the caller's device id in ConnectedDevicesUniqueIds, not by
                // key, and replaces its connection list with only this connection.
                var userInfo = meetingData.UserInfos.FirstOrDefault(keyValue => keyValue.Value.ConnectedDevicesUniqueIds.Contains(meetingUser.DeviceUniqueId, StringComparer.OrdinalIgnoreCase)).Value;
                if (userInfo != null)
                    userInfo.ConnectionIds = new List<string> { Context.ConnectionId };
                if (meetingData.HubNodeClient != null) {
                    Logger.Info($"Confirming user [{userInfo?.UserNickname}]...");
                    // CheckUser also returns the meeting expiry, which drives the renewal below.
                    var resultCheckUser = meetingData.HubNodeClient.CheckUser(Context.ConnectionId, meetingExpires: out var expires);
                    if (resultCheckUser != null && resultCheckUser.Status) {
                        Logger.Info($"User status for [{userInfo?.UserNickname}]: [{resultCheckUser.Status}].");
                        Logger.Info($"AddUserHub");
                        var resultAddUserToHub = meetingData.HubNodeClient.AddUserHub(meetingUser, Context.ConnectionId, meetingUser.DeviceUniqueId);
                        meetingData.HubNodeClient.AddConnectionsToGroupHub(Context.ConnectionId, $"{Constants.GROUPS.ALL_USERS}");
                        meetingData.HubNodeClient.AddConnectionsToGroupHub(Context.ConnectionId, $"{meetingUser.Roles}");
                        if (expires.HasValue) {
                            // Renews when less than an hour remains. For example, with 40 minutes
                            // left, the new expiry is the old one plus HOURS_TO_RENEW hours.
                            if (expires.Value - DateTimeOffset.Now < TimeSpan.FromHours(1)) {
                                Logger.Info($"Renewing meeting because it's expiring in less than an hour...");
                                meetingData.HubNodeClient.RenewMeeting(expires.Value.AddHours(Constants.TIME.HOURS_TO_RENEW));
                            }
                            // Stores the expiry converted from UTC to local time in
                            // meetingExpires.
                            meetingExpires = Helper.ConvertDateTimeOffsetUTCToLocal(expires.Value);
                        }
                        if (resultAddUserToHub != null) {
                            Logger.Info($"User [{userInfo?.UserNickname}] added successfully to Hub node. User in charge: [{resultAddUserToHub.Status}].");
                            // When the node reports Status true, the connection joins the
                            // locked-users group and the hub's entry is dropped from local
                            // UserInfos.
                            if (resultAddUserToHub.Status) {
                                GroupAddSingleConnectionId(Constants.GROUPS.ALL_LOCKED_USERS, this.Context.ConnectionId);
                                meetingData.UserInfos.TryRemove(hubDeviceUniqueId, out _);
                            }
                        }
                    } else Logger.Warn($"User [{userInfo?.UserNickname}] not verified successfully from Hub node.");
                }
            });
        }

        /// <summary>
        /// Keys are looked up in lower case; a null or empty id returns null without touching the
        /// meeting data.
        /// </summary>
        public MeetingUserInfo GetUserByHubDeviceUniqueId(string hubDeviceUniqueId) {
            MeetingUserInfo meetingUser = default;
            if (!string.IsNullOrEmpty(hubDeviceUniqueId))
                MeetingManager.Instance.ExecActionWithMeetingData(d => { d.UserInfos.TryGetValue(hubDeviceUniqueId.ToLower(), out meetingUser); });
            return meetingUser;
        }

        public MeetingUserInfo GetMasterUser() {
            MeetingUserInfo meetingUser = default;
            // Returns the first writer entry found, or null when there is none; the dictionary
            // defines no order, so with several writers any of them may be returned.
            MeetingManager.Instance.ExecActionWithMeetingData(d => { meetingUser = d.UserInfos.FirstOrDefault(keyValue => keyValue.Value.IsWriter).Value; });
            return meetingUser;
        }

        /// <summary>
        /// Sends an input-rights request from the caller to the target device, either through the
        /// hub node client, through the target's hub connections or directly to the target.
        /// </summary>
        public void AskUsersInputRights(string deviceUniqueId) {
            MeetingUserInfo userToCall = default;
            var callerUser = this.Context.User as MeetingUser;
            // Captured before the callback so the request is sent through the same Clients object
            // that the hub had when the call began.
            var clients = Clients;
            var userIsAlreadyConfirmed = false;
            MeetingManager.Instance.ExecActionWithMeetingData(meetingData => {
                DateTimeOffset requestDate = default;

                // The read lock covers only the dictionary lookup and the timestamp; notifications
                // are sent after it is released.
                meetingData.Lock.EnterReadLock();
                try {
                    meetingData.UserInfos.TryGetValue(deviceUniqueId.ToLower(), out userToCall);
                    requestDate = DateTimeOffset.Now;
                } finally {
                    meetingData.Lock.ExitReadLock();
                }

                if (userToCall == null) return;

                // A device behind a hub is reached through the hub node client when one exists;
                // otherwise the request goes to the hub entry's own connections.
                if (userToCall.HubDeviceUniqueId != null) {
                    if (meetingData.HubNodeClient != null) {
                        meetingData.HubNodeClient.AskUserHubInputRights(userToCall.DeviceUniqueId, callerUser);
                        return;
                    }

                    MeetingUserInfo hubUserInfo = null;
                    meetingData.Lock.EnterReadLock();
                    try {
                        meetingData.UserInfos.TryGetValue(userToCall.HubDeviceUniqueId.ToLower(), out hubUserInfo);
                        requestDate = DateTimeOffset.Now;
                    } finally {
                        meetingData.Lock.ExitReadLock();
                    }

                    if (hubUserInfo?.ConnectionIds?.Count > 0)
                        clients.Clients(hubUserInfo.ConnectionIds).OnAskUserHubInputRights(userToCall.DeviceUniqueId, callerUser, requestDate);
                    return;
                }

                // If the caller already holds this user's input rights (case-insensitive match),
                // the flag is set and no request is sent.
                if (!string.IsNullOrEmpty(userToCall.UserInputRights) && string.Equals(callerUser.DeviceUniqueId, userToCall.UserInputRights, StringComparison.OrdinalIgnoreCase)) {
                    userIsAlreadyConfirmed = true;
                    return;
                }

                if (userToCall.ConnectionIds?.Count > 0)
                    clients.Clients(userToCall.ConnectionIds).OnAskUserInputRights(callerUser, requestDate);
            });
        }

        /// <summary>
        /// Resets the stored position to -1, -1 for every entry whose HubDeviceUniqueId equals the
        /// argument with case-sensitive ordinal comparison.
        /// </summary>
        public void ResetUserInputControl(string hubDeviceUniqueId) {
            if (!string.IsNullOrEmpty(hubDeviceUniqueId)) {
                MeetingManager.Instance.ExecActionWithMeetingData(meetingData => {
                    var ui = meetingData.UserInfos.Where(u => u.Value.HubDeviceUniqueId == hubDeviceUniqueId).ToList();
                    if (ui != null)
                        Logger.Info(string.Format("ui - {0}", ui.Count()));
                    foreach (var u in ui) {
                        MeetingManager.Instance.RefreshUserPosition(u.Value.DeviceUniqueId, -1, -1);
                    }
                });
            }
        }

        /// <summary>
        /// Looks up the feedback folder stored for the user id and returns full paths of its files
        /// plus the folder's last path segment; an unknown id returns null.
        /// </summary>
        public MeetingUserFiles GetUserFiles(long? userId, string extension) {
            Tuple<MeetingFeedbackData, string> data;
            return MeetingManager.Instance.MeetingFeedback.TryGetValue(userId, out data) ? new MeetingUserFiles() {
                Files = Directory.GetFiles(data.Item2).ToList(),
                Folder = Path.GetFileName(data.Item2)
            } : null;
        }

        #endregion

        #region Permissions

        /// <summary>
        /// Writers only: under the read lock clears every entry's device list and tells all clients
        /// the meeting is closing. Errors are logged, not rethrown.
        /// </summary>
        [Authorize(Roles = Constants.GROUPS.WRITERS)]
        public void CloseMeeting() {
            var meetingId = string.Empty;
            var hubDeviceUniqueId = (this.Context.User as MeetingUser).HubDeviceUniqueId;
            MeetingManager.Instance.ExecActionWithMeetingData(meetingData => {
                meetingData.Lock.EnterReadLock();
                try {
                    meetingId = meetingData.Meeting;

                    foreach (var c in meetingData.UserInfos)
                        c.Value.ConnectedDevicesUniqueIds.Clear();
                    Clients.All.OnCloseMeeting();
                    Logger.Info($"Closing the meeting from endpoint...");
                } catch (Exception e) {
                    Logger.Error($"Error in CloseMeeting: {e.ToString()}");
                } finally {
                    // The lock is released before TryToRemoveMeeting, which runs only when the
                    // caller has a hub device id.
                    meetingData.Lock.ExitReadLock();
                    if (!string.IsNullOrEmpty(hubDeviceUniqueId))
                        MeetingManager.Instance.TryToRemoveMeeting(hubDeviceUniqueId, this.Context.User);
                }
            });
        }

        /// <summary>
        /// Writers only: clears every entry's device list and tells all clients to save, passing
        /// the meeting id; unlike CloseMeeting no lock is taken and nothing is removed.
        /// </summary>
        [Authorize(Roles = Constants.GROUPS.WRITERS)]
        public void SaveMeeting() {
            var meetingId = string.Empty;
            var hubDeviceUniqueId = (this.Context.User as MeetingUser).HubDeviceUniqueId;
            MeetingManager.Instance.ExecActionWithMeetingData(meetingData => {
                meetingId = meetingData.Meeting;
                foreach (var c in meetingData.UserInfos)
                    c.Value.ConnectedDevicesUniqueIds.Clear();
                Clients.All.OnSaveMeeting(meetingId);
            });
        }

        public List<MeetingMethodsPermissions> GetMeetingPermissions() {
            var user = (this.Context.User as MeetingUser);
            // Flattens the permissions of every configured role that the user's roles contain;
            // returns null when permissions or roles are not configured.
            return MeetingManager.Instance.MeetingPermissions?.Roles?.Where(r => user.Roles.Contains(r.Role))
                                                                     .SelectMany(r => r.Permissions)
                                                                     .Select(p => (MeetingMethodsPermissions)p).ToList();
        }

        public void SetClientHardwareIdentifier(string hardwareIdentifier) {
            MeetingManager.Instance.ExecActionWithMeetingData(meetingData => {
                // Searches a snapshot for the entry listing the caller's device; when none
                // matches, the default pair's Value is null and nothing changes.
                if (meetingData.UserInfos.ToList().FirstOrDefault(keyValue => keyValue.Value.ConnectedDevicesUniqueIds.Contains((this.Context.User as MeetingUser).DeviceUniqueId, StringComparer.OrdinalIgnoreCase)) is var userInfo && userInfo.Value != null)
                    userInfo.Value.HardwareIdentifier = hardwareIdentifier;
            });
        }

        #endregion
    }
}
