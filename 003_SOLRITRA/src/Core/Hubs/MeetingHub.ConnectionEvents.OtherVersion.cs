/*
 * Handles the SignalR connection lifecycle for meetings. On connect and reconnect, the current
 * connection is registered in the shared meeting data and the keep-alive timer is ensured; on
 * disconnect, the connection is removed. Registration runs inside UpdateMeetingData under the
 * meeting's write lock. There it may grant a writer role, records the connection against the
 * device's user info, links it to a hub device and joins the meeting group. Tracking and telemetry
 * are then fired without being awaited. Each lifecycle handler logs any exception and rethrows it,
 * so SignalR still sees the failure.
 */
namespace SOLRITRA.Core.Hubs
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using Microsoft.AspNet.SignalR;
    using Microsoft.AspNet.SignalR.Hubs;
    using SOLRITRA.Core.Common;
    using SOLRITRA.Core.Entities;
    using SOLRITRA.Core.Extensions;

    /// <summary>
    /// MeetingHub
    /// </summary>
    public partial class MeetingHub : Hub<IMeetingClient>, IMeetingHub
    {
        /// <summary>
        /// Called when a new connection is made to the SignalR hub.
        /// </summary>
        /// <returns>task</returns>
        public override async Task OnConnected()
        {
            try
            {
                // Registration runs before the base handler; if it throws, the base handler is
                // skipped and the exception goes to the catch block.
                this.AddCurrentConnectionToMeeting();

                EnsureStartAliveTimer(); // Ensure StartAliveTimer

                await base.OnConnected().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // The logger is resolved only on failure; the null-conditional call skips logging
                // when none resolves, and the bare throw rethrows the original exception with its
                // stack trace.
                var logger = ServiceLocator.Default.Resolve<ISiteLogger>();
                logger?.Error(ex);

                throw;
            }
        }

        /// <summary>
        /// Called when a connection reconnects to the SignalR hub after timing out.
        /// </summary>
        /// <returns>task</returns>
        public override async Task OnReconnected()
        {
            try
            {
                // Reconnects use the same registration as new connections; when the device already
                // has a user info entry, AddOrUpdate takes its update branch.
                this.AddCurrentConnectionToMeeting();

                EnsureStartAliveTimer(); // Ensure StartAliveTimer

                await base.OnReconnected().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                var logger = ServiceLocator.Default.Resolve<ISiteLogger>();
                logger?.Error(ex);

                throw;
            }
        }

        /// <summary>
        /// Called when a connection disconnects from the hub.
        /// </summary>
        /// <param name="stopCalled">
        /// If <c>true</c> server is responding to a client Abort.
        /// If <c>false</c> then the client may still not be aware of the disconnect.
        /// </param>
        /// <returns>
        /// A <see cref="Task" /> that represents when the data has been processed by the hub.
        /// </returns>
        public override async Task OnDisconnected(bool stopCalled)
        {
            try
            {
                // The connection is removed from the meeting data before the base handler runs.
                this.RemoveCurrentConnectionFromMeeting();

                await base.OnDisconnected(stopCalled).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                var logger = ServiceLocator.Default.Resolve<ISiteLogger>();
                logger?.Error(ex);

                throw;
            }
        }

        /// <summary>
        /// Adds the current connection to meeting.
        /// </summary>
        private void AddCurrentConnectionToMeeting()
        {
            // These values are read once, outside the update delegate, and the delegate closes
            // over them.
            var connection = this.TryGetConnection();

            var meetingId = connection.MeetingData.Id;
            var meetingUser = connection.User;
            var hubDeviceUniqueId = connection.HubDeviceUniqueId;
            var connectionId = Context.ConnectionId;
            var ipAddress = this.GetIpAddress();

            // Set only by the add factory of AddOrUpdate, meaning this device had no entry yet; it
            // decides whether the online-user log is written afterwards.
            var userAdded = false;

            this.UpdateMeetingData(meetingData =>
            {
                // Device ids are lowercased so that the same device in different casing maps to
                // one UserInfos key.
                var deviceUniqueId = meetingUser.DeviceUniqueId.ToLower();
                var isValidHubDevice = !string.IsNullOrEmpty(hubDeviceUniqueId);

                // The writer-count check and the AddOrUpdate run under the same write lock, so
                // registrations that take this lock cannot interleave between counting writers and
                // adding one.
                meetingData.Lock.EnterWriteLock();

                try
                {
                    // Only users with a UserId and no roles yet are considered; existing roles are
                    // kept. For example, with MaxWriters 2 and one current writer, the count 1 < 2
                    // grants Writer, while two writers grant nothing.
                    if (!string.IsNullOrEmpty(meetingUser.UserId) &&
                        (meetingUser.Roles == null || !meetingUser.Roles.Any()))
                    {
                        // add as a writer if the user is one of the meeting writers and existing writers are less than max writers
                        if (meetingData.Meeting.WriterUsersIds != null &&
                            meetingData.Meeting.WriterUsersIds.Any(u => string.Equals(u, meetingUser.UserId, StringComparison.OrdinalIgnoreCase)) &&
                            meetingData.UserInfos.Count(kvp => kvp.Value.HasWriterRight) < meetingData.Meeting.MaxWriters)
                        {
                            meetingUser.Roles = new List<string>();
                            meetingUser.Roles.Add("Writer");
                        }
                    }

                    // A new device entry starts with this connection id; an existing entry gets
                    // the connection through AddConnection, told whether a hub device id was
                    // supplied.
                    meetingData.UserInfos.AddOrUpdate(
                        deviceUniqueId,
                        k =>
                        {
                            userAdded = true;
                            return new MeetingUserInfo(meetingUser)
                            {
                                ConnectionIds = { connectionId },
                                HubDeviceUniqueId = hubDeviceUniqueId
                            };
                        },
                        (k, v) =>
                        {
                            v.AddConnection(meetingUser, connectionId, !string.IsNullOrEmpty(hubDeviceUniqueId));
                            return v;
                        });

                    // AddWriter is called only when the meeting has a hub node client.
                    if (meetingData.GetHubNodeClient() != null)
                    {
                        AddWriter(meetingData.HubNodeClient, meetingUser, connectionId, ipAddress);
                    }

                    // When connecting through a hub device that has its own entry, this device's
                    // id is appended to that entry's list once, compared case-insensitively.
                    if (isValidHubDevice &&
                        meetingData.UserInfos.TryGetValue(hubDeviceUniqueId.ToLower(), out var hubDeviceInfo) &&
                        !hubDeviceInfo.ConnectedDevicesUniqueIds.Contains(meetingUser.DeviceUniqueId, StringComparer.OrdinalIgnoreCase))
                    {
                        hubDeviceInfo.ConnectedDevicesUniqueIds.Add(meetingUser.DeviceUniqueId);
                    }

                    // Only connections without a hub device id join the SignalR group named by the
                    // meeting id.
                    if (!isValidHubDevice)
                    {
                        this.Groups.Add(connectionId, meetingId.ToString());
                    }

                    // Tracking is started with Forget, so registration does not wait for it and
                    // does not see its result.
                    MeetingHub.TrackStartConnectionAsync(meetingId, new MeetingConnectionInfo(connectionId)
                    {
                        User = meetingUser,
                        IpAddress = ipAddress
                    }).Forget();

                    // ServerUrl keeps the absolute URI up to where "signalr" begins, minus
                    // trailing slashes, so a path ending in /app/signalr/connect yields the part
                    // ending in /app.
                    MeetingHub.AddTelemetryDataAsync(TelemetryKeys.MeetingHubConnectionDetail, new List<KeyValuePair<string, object>>
                    {
                        new KeyValuePair<string, object>("ServerUrl", Context?.Request?.Url.AbsoluteUri?.Substring(0, Context?.Request?.Url?.AbsoluteUri?.IndexOf("signalr") ?? 0).TrimEnd('/')),
                        new KeyValuePair<string, object>("MeetingId", meetingId),
                        new KeyValuePair<string, object>("ConnectionId", connectionId),
                        new KeyValuePair<string, object>("UserId", meetingUser.UserId),
                        new KeyValuePair<string, object>("UserNickname", meetingUser.UserNickname),
                        new KeyValuePair<string, object>("DeviceUniqueId", meetingUser.DeviceUniqueId),
                        new KeyValuePair<string, object>("DeviceOs", meetingUser.DeviceOs),
                        new KeyValuePair<string, object>("IpAddress", ipAddress),
                    }).Forget();
                }
                finally
                {
                    // Releasing the lock in finally keeps it from staying held when any step above
                    // throws.
                    meetingData.Lock.ExitWriteLock();
                }
            });

            if (userAdded)
            {
                // The online-user log is written after the lock is released, and only for a newly
                // added device entry.
                MeetingLog.AddOnlineMeetingUserLogAsync(new OnlineMeetingUserLog(meetingUser)).Forget();
            }
        }
    }
}
