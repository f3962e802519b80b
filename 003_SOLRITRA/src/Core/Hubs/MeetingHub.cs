/*
 * Keeps a shared, static record of which connections belong to which meeting for a SignalR hub,
 * and tells a meeting's group when a new user joins. Connecting or reconnecting registers the
 * caller under the meeting id taken from its identity and starts a 40-second timer, while
 * disconnecting removes the caller. The timer disconnects dead transports until the hub has no
 * connections left.
 */
using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Hubs;
using Microsoft.AspNet.SignalR.Infrastructure;
using Microsoft.AspNet.SignalR.Transports;
using SOLRITRA.Core.Common;
using SOLRITRA.Core.Entities;
using SOLRITRA.Core.Extensions;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;


namespace SOLRITRA.Core.Hubs
{
	[MeetingAuthorize]
	public partial class MeetingHub : Hub<IMeetingClient>, IMeetingHub

    {
		/// <summary>
		/// Static because SignalR creates a new hub instance for each call, so instance fields
		/// would not persist between connections.
		/// </summary>
		static readonly Dictionary<Guid, MeetingData> meetingsData;
		static readonly ReaderWriterLockSlim meetingsLock;

		static readonly ITransportHeartbeat transportHeartbeat;

		static Timer aliveTimer;

		static readonly object timerLocker = new object();


		static MeetingHub()
		{
			meetingsData = new Dictionary<Guid, MeetingData>();

			transportHeartbeat = GlobalHost.DependencyResolver.Resolve<ITransportHeartbeat>();
			meetingsLock = new ReaderWriterLockSlim();

			// Runs once per process, registering InkAction with the default type resolver under
			// that name.
			TypeResolver.Default.AddOrUpdateKnowTypes("InkAction", typeof(InkAction));
		}

		static void EnsureStartAliveTimer()
		{
            lock (timerLocker)
            {
                // Every connect and reconnect calls this, so once a timer exists the check makes
                // later calls do nothing.
                if (aliveTimer == null)
                {
					// Captured by the callback so that a tick arriving while a previous check is
					// still running returns at once instead of overlapping it.
					bool running = false;

                    // The first check runs 40 seconds after creation, then every 40 seconds.
                    aliveTimer = new Timer((state) =>
                    {
                        if (running) return;
                        running = true;
                        CheckConnectionsAlive();
                        running = false;
                    }, null, TimeSpan.FromSeconds(40), TimeSpan.FromSeconds(40));
                }
            }
		}

		/// <summary>
		/// Closes the hub's connections whose transport is no longer alive. Once the hub has no
		/// connection left, the timer stops and every meeting is released.
		/// </summary>
		static void CheckConnectionsAlive()
		{
			// Takes one snapshot so that the emptiness test and the filter see the same set of
			// connections.
			var connections = transportHeartbeat.GetConnectionsInHub("MeetingHub").ToList();
			if (connections.Any())
			{
				// Disconnects are not awaited, so a slow disconnect does not hold up the timer
				// callback; returning keeps meeting data while any connection exists.
				connections.Where(connection => !connection.IsAlive).ForEach(connection => connection.Disconnect().Forget());
				return;
			}

			EnsureStopAliveTimer();
			RemoveAllMeetingData();
		}

		static void EnsureStopAliveTimer()
		{
			lock (timerLocker)
			{
				if (aliveTimer == null)
					return;

				aliveTimer.Dispose();
				// Resetting to null lets the next connection start a fresh timer.
				aliveTimer = null;
			}
		}

        public override async Task OnConnected()
        {
			await base.OnConnected();

			AddCurrentConnectionToMeeting();

			EnsureStartAliveTimer();
        }

		public override async Task OnReconnected()
		{
			await base.OnReconnected();

			AddCurrentConnectionToMeeting();

			EnsureStartAliveTimer();
		}

		public override async Task OnDisconnected(bool stopCalled)
        {
            RemoveCurrentConnectionFromMeeting();

            await base.OnDisconnected(stopCalled);
        }

		public void RemoveCurrentConnectionFromMeeting()
		{
			RemoveConnectionFromMeeting(Context.ConnectionId);
		}

		private void AddCurrentConnectionToMeeting()
		{
			// Reads the principal from the OWIN environment; without a MeetingConnectionIdentity
			// the connect throws before the timer is started.
			var authIdentity = this.Context.GetEnvironmentValue<System.Security.Principal.GenericPrincipal>("server.User")?.Identity;
			var identity = authIdentity as MeetingConnectionIdentity;
			if(identity == null)
				throw new Exception($"AddCurrentConnectionToMeeting MeetingConnection is null in context");
			string ipAddress = Context.Request?.GetClientIpAddress();
			AddConnectionToMeeting(identity.MeetingId, identity.User, Context.ConnectionId, ipAddress);
			// Every broadcast of the meeting goes to this group, so each connection joins it.
			Groups.Add(Context.ConnectionId, identity.MeetingId.ToString().ToLower());
		}

		private Tuple<bool, DateTimeOffset> AddConnectionToMeeting(Guid meetingId, MeetingUser meetingUser,
			string connectionId, string ipAddress, string hubDeviceUniqueId = null)
		{
			var userAdded = false;
			var locTime = default(DateTimeOffset);

			ExecuteMeetingAction(meetingId,
				(meeting) =>
				{
					// A device's first connection marks the user connected; any later connection
					// from the same device is only added to it.
					if (!meeting.IsUserInMeeting(meetingUser.DeviceUniqueId))
					{
						meeting.SetUserConnected
						(
							meetingUser,
							hubDeviceUniqueId,
							connectionId,
							ipAddress
						);
						userAdded = true;
					}
					else
					{
						meeting.AddConnection(meetingUser.DeviceUniqueId, connectionId, ipAddress);
					}
				}, true);

			if (String.IsNullOrEmpty(meetingUser.UserId))
			{
				Debug.Write("UserId is Empty");
			}

			if (userAdded && !meetingUser.IsHub)
			{
				// When the current connection registers itself, only that id is excluded; when
				// another id is added, both are excluded.
				var connectionsToExclude = !String.IsNullOrEmpty(Context?.ConnectionId)
				 && (connectionId != Context.ConnectionId)
				  ? new[] { connectionId, Context.ConnectionId } : new[] { connectionId }; 


				Clients.Group(meetingId.ToString().ToLower(), connectionsToExclude)
					.OnUserConnect(meetingUser, locTime);
			}

			// Item1 is true only when this call connected the user for the first time.
			return new Tuple<bool, DateTimeOffset>(userAdded, locTime);
		}
	}
}
