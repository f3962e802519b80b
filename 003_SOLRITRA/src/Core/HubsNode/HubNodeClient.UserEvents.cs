/*
 * Subscribes to user, role and hub-disconnect events on a SignalR hub proxy, then fetches the
 * current user list and merges it with events that arrived during the fetch. The handlers are
 * registered before the "GetUsers" call, and while a local flag is false they buffer connect,
 * disconnect and role events in local lists instead of raising them. Once the list arrives, the
 * flag flips, each listed user is raised as a connect, and buffered events stamped after the
 * list's timestamp are replayed. Canceling the token disposes all five subscriptions.
 */
using Microsoft.AspNet.SignalR.Client;
using Microsoft.AspNet.SignalR.Client.Transports;
using Newtonsoft.Json;
using SOLRITRA.Core.Entities;
using SOLRITRA.Core.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace SOLRITRA.Core.HubsNode
{
    public partial class HubNodeClient : IHubNodeClient, IDisposable
    {
        public async Task InitHubNodeAsync(IHubProxy hubProxy, CancellationToken cancel)
        {
            // Captured by every handler closure; it stays false until the user list has been
            // received, so events arriving during the fetch are held back.
            bool userInitialized = false;

            // Each buffer keeps the server timestamp, which is later compared with the list's
            // timestamp to decide whether the event is replayed or dropped.
            var addRoleToUsersBeforeInitialize = new List<Tuple<string[], string, DateTimeOffset>>();
            var removeRoleToUsersBeforeInitialize = new List<Tuple<string[], string, DateTimeOffset>>();
            var removedBeforeInitialize = new List<Tuple<string, DateTimeOffset>>();
            var addedBeforeInitialize = new List<Tuple<MeetingUser, DateTimeOffset>>();
            // Declared as null first so the cancel callback below can dispose whichever
            // subscriptions exist.
            IDisposable onUserDisconnect = null;
            IDisposable onUserConnect = null;
            IDisposable onAddRoleToUsers = null;
            IDisposable onRemoveRoleFromUsers = null;
            IDisposable onDisconnectUsersHub = null;

            onAddRoleToUsers = hubProxy.On<string[], string, DateTimeOffset>("OnAddRoleToUsers", (devicesUniqueIds, roleName, serverTimestamp) =>
            {
                if (!userInitialized)
                {
                    addRoleToUsersBeforeInitialize.Add(new Tuple<string[], string, DateTimeOffset>(devicesUniqueIds, roleName, serverTimestamp));
                    return;
                }

                // A null device array reaches subscribers as a null list, not an empty one.
                this.OnAddRoleToUsers?.Invoke(this, new OnAddRoleToUsersEventArgs(devicesUniqueIds?.ToList(), roleName, serverTimestamp));
            });

            onRemoveRoleFromUsers = hubProxy.On<string[], string, DateTimeOffset>("OnRemoveRoleFromUsers", (devicesUniqueIds, roleName, serverTimestamp) =>
            {
                if (!userInitialized)
                {
                    removeRoleToUsersBeforeInitialize.Add(new Tuple<string[], string, DateTimeOffset>(devicesUniqueIds, roleName, serverTimestamp));
                    return;
                }

                this.OnRemoveRoleFromUsers?.Invoke(this, new OnRemoveRoleFromUsersEventArgs(devicesUniqueIds?.ToList(), roleName, serverTimestamp));
            });

            onUserDisconnect = hubProxy.On<string, DateTimeOffset>("OnUserDisconnect",
                                (deviceUniqueId, serverTimestamp) =>
                                {
                                    if (!userInitialized)
                                    {
                                        removedBeforeInitialize.Add(new Tuple<string, DateTimeOffset>(deviceUniqueId, serverTimestamp));
                                        return;
                                    }

                                    this.OnUserDisconnect?.Invoke(this, new OnUserDisconnectEventArgs(deviceUniqueId, serverTimestamp));
                                });

            onUserConnect = hubProxy.On<MeetingUser, DateTimeOffset>("OnUserConnect",
                                (user, serverTimestamp) =>
                                {
                                    if (!userInitialized)
                                    {
                                        addedBeforeInitialize.Add(new Tuple<MeetingUser, DateTimeOffset>(user, serverTimestamp));
                                        return;
                                    }

                                    this.OnUserConnect?.Invoke(this, new OnUserConnectEventArgs(user, serverTimestamp));
                                });

            // Not buffered: this event is raised immediately, even before the user list has
            // arrived.
            onDisconnectUsersHub = hubProxy.On<List<string>, MeetingUser, DateTimeOffset>("OnDisconnectUsersHub",
                                (devicesUniqueIds, callerUser, serverTimestamp) =>
                                {
                                    this.OnDisconnectUsersHub?.Invoke(this, new OnDisconnectUsersHubEventArgs(devicesUniqueIds, callerUser, serverTimestamp));
                                });

            // If the token is already canceled, the callback runs at once during Register and the
            // subscriptions are disposed before "GetUsers" is called.
            cancel.Register(() =>
            {
                onUserDisconnect?.Dispose();
                onUserConnect?.Dispose();
                onAddRoleToUsers?.Dispose();
                onRemoveRoleFromUsers?.Dispose();
                onDisconnectUsersHub?.Dispose();
            });

            Tuple<List<MeetingUser>, DateTimeOffset> usersListData;

            //
            // Get Users from anchor and call OnUserConnect for exists users.
            usersListData = await hubProxy.Invoke<Tuple<List<MeetingUser>, DateTimeOffset>>("GetUsers");

            // Set right after the await, so events arriving from here on go straight to
            // subscribers instead of into the buffers.
            userInitialized = true;

            // Every listed user is reported with the list's timestamp, not with the time the user
            // actually connected.
            foreach (var user in usersListData.Item1)
            {
                this.OnUserConnect?.Invoke(this, new OnUserConnectEventArgs(user, usersListData.Item2));
            }

            // Strict "greater than" drops events stamped at or before the list time, since the
            // list already reflects them. For example, with the list at 10:00:05, a disconnect at
            // 10:00:03 is dropped and one at 10:00:07 is replayed.
            // Connects and disconnects are replayed together in timestamp order, so a connect
            // buffered before a disconnect of the same device is raised before it.
            addedBeforeInitialize.Where(t => t.Item2 > usersListData.Item2)
                                 .Select(t => new Tuple<DateTimeOffset, Action>(t.Item2, () => this.OnUserConnect?.Invoke(this, new OnUserConnectEventArgs(t.Item1, t.Item2))))
                                 .Concat(removedBeforeInitialize.Where(t => t.Item2 > usersListData.Item2)
                                         .Select(t => new Tuple<DateTimeOffset, Action>(t.Item2, () => this.OnUserDisconnect?.Invoke(this, new OnUserDisconnectEventArgs(t.Item1, t.Item2)))))
                                 .OrderBy(t => t.Item1)
                                 .ForEach(t => t.Item2());

            // Role events use the same strict "greater than" cutoff, but each role list is
            // replayed in arrival order. All buffered role additions are raised before any
            // buffered removal, whatever their timestamps.
            addRoleToUsersBeforeInitialize.Where(t => t.Item3 > usersListData.Item2)
                                          .ForEach(t => this.OnAddRoleToUsers?.Invoke(this, new OnAddRoleToUsersEventArgs(t.Item1?.ToList(), t.Item2, t.Item3)));

            removeRoleToUsersBeforeInitialize.Where(t => t.Item3 > usersListData.Item2)
                                             .ForEach(t => this.OnRemoveRoleFromUsers?.Invoke(this, new OnRemoveRoleFromUsersEventArgs(t.Item1?.ToList(), t.Item2, t.Item3)));

            // The task completes after the replay. Subscriptions stay active until the token is
            // canceled.
            return;
        }
    }
}
