/*
 * Exposes meeting hub methods for granting and removing input rights, forwarding pointer and key
 * input, listing and disconnecting participants, adding and removing roles, adding and removing
 * connections, and reading the meeting or one of its pages. Most public methods take the caller's
 * MeetingConnectionIdentity from the hub context and pass its MeetingId to the shared helpers
 * ExecuteMeetingAction, ExecuteUserReadAction or ExecuteUserWriteAction. Each "Hub" variant takes
 * the device id and caller user as arguments, first runs a read or write action under the "Hub"
 * role with an empty body, then calls the same static Internal method as the plain variant, which
 * uses the identity's own user instead. Role and connection changes are broadcast to the group
 * named by the lowercase meeting id, with the calling connection excluded. Exceptions are logged
 * through the site logger and become false, empty or null results; where
 * UnauthorizedAccessException is caught, it is swallowed without logging.
 */
#region

using Microsoft.AspNet.SignalR;
using Newtonsoft.Json;
using SOLRITRA.Core.Common;
using SOLRITRA.Core.Entities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

#endregion

namespace SOLRITRA.Core.Hubs {
    public partial class MeetingHub : Hub<IMeetingClient>, IMeetingHub {

        #region Client Methods

        /// <summary>
        /// Method to Handle asking From User To Give Him/Her The Input Rights
        /// </summary>
        /// <param name="deviceUniqueId">User Device Id</param>
        /// <param name="callerUser">Caller User Hard Detail</param>
        /// <returns></returns>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public bool GiveUserHubInputRights(string deviceUniqueId, MeetingUser callerUser) {
            // A null or empty device id returns false before the identity is read or any helper is
            // called.
            if (string.IsNullOrEmpty(deviceUniqueId)) return false;
            try {
                // The as-cast yields null when the identity is not a MeetingConnectionIdentity; a
                // null identity then makes identity.MeetingId throw, and the general catch logs
                // that and returns false.
                var identity = Context.User.Identity as MeetingConnectionIdentity;

                // The callback is empty, so the call matters only for whether it throws under the
                // "Hub" role; an UnauthorizedAccessException is caught below and ends in false
                // without logging.
                ExecuteUserReadAction(identity, (meeting) => {
                }, "Hub");

                // The device id and caller user come from the arguments, not from the identity, so
                // a Hub connection can act for another participant.
                return InternalGiveUserInputRights(Clients, identity.MeetingId, deviceUniqueId, callerUser);
            } catch (UnauthorizedAccessException) {
            } catch (Exception ex) {
                ServiceLocator.Default.Resolve<ISiteLogger>()?.Error(ex);
            }
            return false;
        }

        /// <summary>
        /// Static so the public hub methods can share it with only a client context and meeting id;
        /// the result starts false and becomes true only if ExecuteMeetingAction runs the callback,
        /// with createIfNotExists set to false.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static bool InternalGiveUserInputRights(Microsoft.AspNet.SignalR.Hubs.IHubConnectionContext<IMeetingClient> clients, Guid meetingId, string deviceUniqueId, MeetingUser callerUser) {
            var result = false;
            ExecuteMeetingAction(meetingId, (meeting) => {
                result = true;
            }, createIfNotExists: false);

            return result;
        }

        /// <summary>
        /// Method to Remove User Input Rights, Send as callback to current user (Throughout Meeting Connection Identity)
        /// </summary>
        /// <returns></returns>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public bool RemoveUserInputRights() {
            try {
                var identity = Context.User.Identity as MeetingConnectionIdentity;
                // The caller's own device id and user from the identity are passed. This method
                // has no separate UnauthorizedAccessException catch, so any such exception is
                // logged like other errors.
                return InternalRemoveUserInputRights(Clients, identity.MeetingId, identity.User.DeviceUniqueId, identity.User);
            } catch (Exception ex) {
                ServiceLocator.Default.Resolve<ISiteLogger>()?.Error(ex);
            }
            return false;
        }

        /// <summary>
        /// Method to Remove User Input Rights
        /// </summary>
        /// <param name="deviceUniqueId">User Device Id</param>
        /// <param name="callerUser">Caller User Hard Detail</param>
        /// <returns></returns>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public bool RemoveUserHubInputRights(string deviceUniqueId, MeetingUser callerUser) {
            // Same guard and "Hub" check as GiveUserHubInputRights: an empty device id gives
            // false, and an UnauthorizedAccessException gives false without logging.
            if (string.IsNullOrEmpty(deviceUniqueId)) return false;
            try {
                var identity = Context.User.Identity as MeetingConnectionIdentity;

                ExecuteUserReadAction(identity, (meeting) => {
                }, "Hub");

                return InternalRemoveUserInputRights(Clients, identity.MeetingId, deviceUniqueId, callerUser);
            } catch (UnauthorizedAccessException) {
            } catch (Exception ex) {
                ServiceLocator.Default.Resolve<ISiteLogger>()?.Error(ex);
            }
            return false;
        }

        /// <summary>
        /// As in InternalGiveUserInputRights, true means only that ExecuteMeetingAction invoked the
        /// callback for an existing meeting.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static bool InternalRemoveUserInputRights(Microsoft.AspNet.SignalR.Hubs.IHubConnectionContext<IMeetingClient> clients, Guid meetingId, string deviceUniqueId, MeetingUser callerUser) {
            var result = false;
            ExecuteMeetingAction(meetingId, (meeting) => {
                result = true;
            }, createIfNotExists: false);

            return result;
        }

        /// <summary>
        /// Method to Set the Mouse Input
        /// </summary>
        /// <param name="deviceUniqueId">User Device Unique Id</param>
        /// <param name="pointId">Point Id, In case of multi-touch</param>
        /// <param name="position">Point on Screen</param>
        /// <param name="isDown">(Mouse/Pointer) pressed or not</param>
        /// <returns></returns>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public bool SetInput(string deviceUniqueId, int pointId, Point position, bool isDown) {
            try {
                var identity = Context.User.Identity as MeetingConnectionIdentity;
                // Unlike SetHubInput, the user passed on is the identity's own user, and no "Hub"
                // role check is made before delegating.
                return InternalSetInput(Clients, identity.MeetingId, deviceUniqueId, pointId, position, isDown,
                    identity.User);
            } catch (Exception ex) {
                ServiceLocator.Default.Resolve<ISiteLogger>()?.Error(ex);
            }
            return false;
        }

        /// <summary>
        /// Method to Set the Mouse Input
        /// </summary>
        /// <param name="deviceUniqueId">User Device Unique Id</param>
        /// <param name="pointId">Point Id, In case of multi-touch</param>
        /// <param name="position">Point on Screen</param>
        /// <param name="isDown">(Mouse/Pointer) pressed or not</param>
        /// <param name="callerUser">Caller User Hard Detail</param>
        /// <returns></returns>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public bool SetHubInput(string deviceUniqueId, int pointId, Point position, bool isDown, MeetingUser callerUser) {
            try {
                var identity = Context.User.Identity as MeetingConnectionIdentity;
                // The role check runs before InternalSetInput, so an UnauthorizedAccessException
                // stops the input from being forwarded and the method returns false silently.
                ExecuteUserReadAction(identity, (meeting) => {
                }, "Hub");
                var result = InternalSetInput(Clients, identity.MeetingId, deviceUniqueId, pointId, position, isDown,
                    callerUser);

                return result;
            } catch (UnauthorizedAccessException) {
            } catch (Exception ex) {
                ServiceLocator.Default.Resolve<ISiteLogger>()?.Error(ex);
            }
            return false;
        }

        /// <summary>
        /// Returns true only when ExecuteMeetingAction runs the callback; with createIfNotExists
        /// false, it gives no way to create a meeting from an input event.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static bool InternalSetInput(Microsoft.AspNet.SignalR.Hubs.IHubConnectionContext<IMeetingClient> clients, Guid meetingId, string deviceUniqueId, int pointId, Point position, bool isDown, MeetingUser callerUser) {
            var result = false;
            ExecuteMeetingAction(meetingId, (meeting) => {
                result = true;
            }, createIfNotExists: false);
            return result;
        }

        /// <summary>
        /// Method to Set Key Press
        /// </summary>
        /// <param name="deviceUniqueId">User Device Unique Id</param>
        /// <param name="key">Key's Value</param>
        /// <param name="isDown">(Keyboard and any other key) pressed or not</param>
        /// <returns></returns>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public bool SetKey(string deviceUniqueId, string key, bool isDown) {
            try {
                var identity = Context.User.Identity as MeetingConnectionIdentity;

                // Uses the identity's own user. Any exception, including one from a null identity,
                // is logged and gives false.
                return InternalSetKey(Clients, identity.MeetingId, deviceUniqueId, key, isDown, identity.User);
            } catch (Exception ex) {
                ServiceLocator.Default.Resolve<ISiteLogger>()?.Error(ex);
            }
            return false;
        }

        /// <summary>
        /// Method to Set Key Press
        /// </summary>
        /// <param name="deviceUniqueId">User Device Unique Id</param>
        /// <param name="key">Key's Value</param>
        /// <param name="isDown">(Keyboard and any other key) pressed or not</param>
        /// <param name="callerUser">Caller User Hard Detail</param>
        /// <returns></returns>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public bool SetHubKey(string deviceUniqueId, string key, bool isDown, MeetingUser callerUser) {
            try {
                var identity = Context.User.Identity as MeetingConnectionIdentity;
                ExecuteUserReadAction(identity, (meeting) => {
                }, "Hub");
                // Runs only after the "Hub" read check succeeds; the key event is attributed to
                // the supplied callerUser.
                var result = InternalSetKey(Clients, identity.MeetingId, deviceUniqueId, key, isDown, callerUser);

                return result;
            } catch (UnauthorizedAccessException) {
            } catch (Exception ex) {
                ServiceLocator.Default.Resolve<ISiteLogger>()?.Error(ex);
            }
            return false;
        }

        /// <summary>
        /// Method to Set Key Press
        /// </summary>
        /// <param name="clients">Clients to Update</param>
        /// <param name="meetingId">Meeting Id</param>
        /// <param name="deviceUniqueId">User Device Unique Id</param>
        /// <param name="key">Key's Value</param>
        /// <param name="isDown">(Keyboard and any other key) pressed or not</param>
        /// <param name="callerUser">Caller User Hard Detail</param>
        /// <returns></returns>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static bool InternalSetKey(Microsoft.AspNet.SignalR.Hubs.IHubConnectionContext<IMeetingClient> clients, Guid meetingId, string deviceUniqueId, string key, bool isDown, MeetingUser callerUser) {
            // The result is false unless ExecuteMeetingAction calls the callback, so callers learn
            // only whether the meeting was reached.
            var result = false;
            ExecuteMeetingAction(meetingId, (meeting) => {
                result = true;
            }, createIfNotExists: false);

            return result;
        }

        /// <summary>
        /// method to Get Assembly Current Version
        /// </summary>
        /// <returns></returns>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public string Version() {
            try {
                // Reads the version of the assembly that contains this hub, formatted by
                // Version.ToString; any failure falls through to return null.
                return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
            } catch { }
            return null;
        }

        /// <summary>
        /// method to Get Participants Users
        /// </summary>
        /// <returns>Users List, Timestamp</returns>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public Tuple<List<MeetingUserInfo>, DateTimeOffset> GetUsers() {
            // The default tuple holds a null list and the current time, so a caller gets (null,
            // now) when the callback does not run or an exception is logged.
            Tuple<List<MeetingUserInfo>, DateTimeOffset> result = new Tuple<List<MeetingUserInfo>, DateTimeOffset>(null, DateTimeOffset.Now);
            try {
                ExecuteMeetingAction(((Context.User.Identity as MeetingConnectionIdentity).MeetingId), (meeting) => {
                    // Snapshots the user infos with ToList inside the callback and pairs them with
                    // the meeting's LastChangeDateTime, so clients can compare timestamps against
                    // later change notifications.
                    result = new Tuple<List<MeetingUserInfo>, DateTimeOffset>(meeting.UserInfos.Values.ToList(), meeting.LastChangeDateTime);
                }, createIfNotExists: false);
            } catch (Exception ex) {
                ServiceLocator.Default.Resolve<ISiteLogger>()?.Error(ex);
            }

            return result;
        }

        /// <summary>
        /// Returns true only when at least one matching connection of another user is found and
        /// told to disconnect.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public bool DisconnectUsers(List<string> devicesUniqueIds) {
            try {
                // A null or empty list gives false before the identity is touched.
                if (devicesUniqueIds == null || devicesUniqueIds.Count <= 0) return false;
                var meetingConnection = (Context.User.Identity as MeetingConnectionIdentity);
                // RemoveAll changes the caller's list in place to drop the caller's own device,
                // compared by ordinal equality; for example ["A","B"] from caller "A" becomes
                // ["B"], and ["A"] alone becomes empty and returns false below.
                devicesUniqueIds.RemoveAll(x => x == meetingConnection.User.DeviceUniqueId);

                if (devicesUniqueIds.Count <= 0) return false;
                var localConnectionsIds = new List<string>();
                var result = false;

                // Runs under the "Moderator" role and only collects connection ids; the Disconnect
                // call is made after the helper returns, outside the callback.
                ExecuteUserReadAction(meetingConnection, (meeting) => {
                    foreach (var connectionForUser in meeting.Connections) {
                        var user = meeting.GetUser(connectionForUser.Key);
                        // Connections with no resolvable user, or belonging to the caller's own
                        // device, are skipped.
                        if (user == null || string.Equals(user.DeviceUniqueId, meetingConnection.User.DeviceUniqueId)) continue;

                        // Device ids match here without regard to case, so "abc" in the request
                        // selects a user whose id is "ABC".
                        if (!devicesUniqueIds.Any(x => x.Equals(user.DeviceUniqueId, StringComparison.OrdinalIgnoreCase))) continue;

                        // Every connection of a matched user is collected, so a user with two
                        // connections gets both disconnected.
                        localConnectionsIds.Add(connectionForUser.Key);
                    }
                }, "Moderator");

                if (localConnectionsIds.Any()) {
                    Clients.Clients(localConnectionsIds).Disconnect();
                    result = true;
                }

                return result;
            } catch (Exception ex) {
                ServiceLocator.Default.Resolve<ISiteLogger>()?.Error(ex);
            }

            return false;
        }

        /// <summary>
        /// Method to Add The Role to Users In the Participants List, Notified via OnAddRoleToUsers Callback
        /// </summary>
        /// <param name="devicesUniqueIds">List<Dvice Id> To add Role To them</param>
        /// <param name="roleName">Role Name</param>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public List<string> AddRoleToUsers(List<string> devicesUniqueIds, string roleName) {
            var addedConnections = new List<string>();
            try {
                // Null or empty device ids, or a blank role name, return the empty list at once
                // without contacting clients.
                if (devicesUniqueIds == null || devicesUniqueIds.Count <= 0 || string.IsNullOrWhiteSpace(roleName)) return addedConnections;

                // The writer limit applies only when the role name is exactly "Writer", with a
                // case-sensitive comparison.
                var checkWriters = string.Equals(roleName, "Writer");
                // Remains default unless at least one user is updated, in which case
                // meeting.Changed() supplies the timestamp sent to clients.
                var serverTimestamp = default(DateTimeOffset);

                var callerIdentity = (Context.User.Identity as MeetingConnectionIdentity);
                ExecuteUserWriteAction(callerIdentity, (meeting) => {
                    foreach (var user in meeting.UserInfos.Values) {
                        // The caller is never given the role by this method, even when their own
                        // device id is in the list.
                        if (string.Equals(user.DeviceUniqueId, callerIdentity.User.DeviceUniqueId, StringComparison.OrdinalIgnoreCase)) continue;

                        if (!devicesUniqueIds.Any(x => x.Equals(user.DeviceUniqueId, StringComparison.OrdinalIgnoreCase))) continue;

                        // A meeting has at most MaxWriters writers.
                        if (checkWriters && meeting.UserInfos.Values.Count(x => x.IsWriter) >= meeting.Meeting.MaxWriters) continue;

                        // A user with no role list gets a new one, and the role is added only if
                        // no case-insensitive match exists, so repeated calls add no duplicates.
                        if (user.Roles == null) user.Roles = new List<string>();
                        if (!user.Roles.Contains(roleName, StringComparer.OrdinalIgnoreCase))
                            user.Roles.Add(roleName);

                        // A matched user is listed even if the role was already present, so the
                        // returned list holds device ids rather than connection ids.
                        addedConnections.Add(user.DeviceUniqueId);
                    }

                    // With no matches the meeting is not marked changed and the timestamp stays
                    // default.
                    if (addedConnections.Count <= 0) return;

                    serverTimestamp = meeting.Changed();
                }, "Moderator");

                // Other members of the meeting group get OnAddRoleToUsers; the caller learns the
                // result only from the returned list.
                if (addedConnections.Count > 0)
                    Clients.Group(callerIdentity.MeetingId.ToString().ToLower(), Context.ConnectionId).OnAddRoleToUsers(addedConnections, roleName, serverTimestamp);
            } catch (UnauthorizedAccessException) {
            } catch (Exception ex) {
                ServiceLocator.Default.Resolve<ISiteLogger>()?.Error(ex);
            }
            return addedConnections;
        }

        /// <summary>
        /// Method to Remove The Role to Users In the Participants List, Notified via OnRemoveRoleFromUsers Callback
        /// </summary>
        /// <param name="devicesUniqueIds">List<Dvice Id> To remove Role To them</param>
        /// <param name="roleName">Role Name</param>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public List<string> RemoveRoleFromUsers(List<string> devicesUniqueIds, string roleName) {
            var removedConnections = new List<string>();
            try {
                // Same early exit as AddRoleToUsers for null or empty device ids and a blank role
                // name.
                if (devicesUniqueIds == null || devicesUniqueIds.Count <= 0 || string.IsNullOrWhiteSpace(roleName)) return removedConnections;

                var serverTimestamp = default(DateTimeOffset);
                var callerIdentity = (Context.User.Identity as MeetingConnectionIdentity);
                ExecuteUserWriteAction(callerIdentity, (meeting) => {
                    foreach (var user in meeting.UserInfos.Values) {
                        // The caller can never remove a role from their own device through this
                        // method.
                        if (string.Equals(user.DeviceUniqueId, callerIdentity.User.DeviceUniqueId, StringComparison.OrdinalIgnoreCase)) continue;

                        if (!devicesUniqueIds.Any(x => x.Equals(user.DeviceUniqueId, StringComparison.OrdinalIgnoreCase))) continue;

                        // Removes every case-insensitive copy of the role; a null role list is
                        // left null, and the user is still reported below.
                        user.Roles?.RemoveAll(x => string.Equals(x, roleName, StringComparison.OrdinalIgnoreCase));

                        // Matched users are listed whether or not they held the role, so a listed
                        // user may have had nothing removed.
                        removedConnections.Add(user.DeviceUniqueId);
                    }

                    // Without matches the meeting is not marked changed and no notification goes
                    // out.
                    if (removedConnections.Count <= 0) return;

                    serverTimestamp = meeting.Changed();
                }, "Moderator");

                // The broadcast excludes the caller's connection and carries the timestamp from
                // meeting.Changed().
                if (removedConnections.Count > 0)
                    Clients.Group(callerIdentity.MeetingId.ToString().ToLower(), Context.ConnectionId)
                        .OnRemoveRoleFromUsers(removedConnections, roleName, serverTimestamp);
            } catch (UnauthorizedAccessException) {
            } catch (Exception ex) {
                ServiceLocator.Default.Resolve<ISiteLogger>()?.Error(ex);
            }
            return removedConnections;
        }

        /// <summary>
        /// Method to Add Meeting User By Hub
        /// </summary>
        /// <param name="user">Meeting User Info</param>
        /// <param name="connectionId">Client connection Id</param>
        /// <param name="ipAddress">Client IPAddress</param>
        /// <returns></returns>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public bool AddUserHub(MeetingUser user, string connectionId, string ipAddress) {
            // A null user returns false before any role check.
            try {
                if (user == null) return false;
                var identity = Context.User.Identity as MeetingConnectionIdentity;
                // The write action with an empty body acts only as a "Hub" role gate; the
                // connection is added afterwards by AddConnectionToMeeting.
                ExecuteUserWriteAction(identity, (meeting) => {
                }, "Hub");
                // Item1 reports whether the connection was added, and Item2 is passed to
                // OnUserConnect along with the user; the identity's device id goes in as the last
                // argument.
                var result = AddConnectionToMeeting(identity.MeetingId, user, connectionId, ipAddress, identity.User.DeviceUniqueId);
                if (result.Item1) {
                    // Only a successful add is announced, and only to other connections of the
                    // meeting group.
                    Clients.Group(identity.MeetingId.ToString().ToLower(), Context.ConnectionId).OnUserConnect(user, result.Item2);
                }
                return result.Item1;
            } catch (UnauthorizedAccessException) {
            } catch (Exception ex) {
                ServiceLocator.Default.Resolve<ISiteLogger>()?.Error(ex);
            }

            return false;
        }

        /// <summary>
        /// Method to Remove Meeting User By Hub
        /// </summary>
        /// <returns></returns>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public bool RemoveUserHub(string connectionId) {
            try {
                // A blank connection id returns false before the role check.
                if (string.IsNullOrWhiteSpace(connectionId)) return false;
                var currentUser = Context.User.Identity as MeetingConnectionIdentity;

                ExecuteUserWriteAction(currentUser, (meeting) => {
                }, "Hub");

                // After the "Hub" write check passes, the method returns true whatever
                // RemoveConnectionFromMeeting did, since no result from it is used.
                RemoveConnectionFromMeeting(connectionId);
                return true;
            } catch (UnauthorizedAccessException) {
            } catch (Exception ex) {
                ServiceLocator.Default.Resolve<ISiteLogger>()?.Error(ex);
            }

            return false;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public Tuple<Meeting, DateTimeOffset> GetMeeting() {
            try {
                // The false argument is passed to GetMeetingInternal; any exception is logged and
                // yields a null meeting with a default timestamp.
                return GetMeetingInternal(((Context.User.Identity as MeetingConnectionIdentity).MeetingId), false);
            } catch (Exception ex) {
                ServiceLocator.Default.Resolve<ISiteLogger>()?.Error(ex);
            }
            return new Tuple<Meeting, DateTimeOffset>(null, default(DateTimeOffset));
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public Tuple<MeetingPage, DateTimeOffset> GetMeetingPage(string pageKey) {
            try {
                var meeting = GetMeetingInternal(((Context.User.Identity as MeetingConnectionIdentity).MeetingId), false);
                // The page is returned with the meeting's timestamp; an unknown key, like any
                // exception, gives (null, default).
                if (meeting.Item1.Pages.TryGetValue(pageKey, out var page))
                    return new Tuple<MeetingPage, DateTimeOffset>(page, meeting.Item2);
            } catch (Exception ex) {
                ServiceLocator.Default.Resolve<ISiteLogger>()?.Error(ex);
            }
            return new Tuple<MeetingPage, DateTimeOffset>(null, default(DateTimeOffset));
        }

        #endregion

    }
}
