/*
 * Passes meeting connection tracking and telemetry calls from SignalR clients to services that are
 * resolved from the service locator on each call. Each method resolves its service, runs the
 * service call through Task.Run, awaits it, and disposes the service once the await finishes. Any
 * exception is caught and logged, so the hub method still completes normally for the caller.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Hubs;
using SOLRITRA.Core.Common;
using SOLRITRA.Core.Entities;

namespace SOLRITRA.Core.Hubs
{
	public partial class MeetingHub : Hub<IMeetingClient>, IMeetingHub
	{

		/// <summary>
		/// Start Meeting
		/// </summary>
		/// <param name="meetingId"></param>
		/// <param name="connectionInfo"></param>
		/// <returns></returns>
		public async Task StartMeeting(Guid meetingId, MeetingConnectionInfo connectionInfo)
        {

			try
			{
				using (var service = ServiceLocator.Default.Resolve<IMeetingTrackerService>())
				{
					// Awaiting inside the using block keeps the service alive until its call
					// completes, and only then disposes it.
					await Task.Run(() => service.StartConnectionAsync(meetingId, connectionInfo));
				}
			}
			catch (Exception ex)
			{
				var logger = ServiceLocator.Default.Resolve<ISiteLogger>();

				// The null-conditional call means that if no logger is resolved, the exception is
				// dropped without a trace.
				logger?.Error(ex);
			}
        }

		/// <summary>
		/// End Meeting
		/// </summary>
		/// <param name="connectionId"></param>
		/// <returns></returns>
		public async Task EndMeeting(string connectionId)
		{
			try
			{
				using (var service = ServiceLocator.Default.Resolve<IMeetingTrackerService>())
				{
					await Task.Run(() => service.EndConnectionAsync(connectionId));
				}
			}
			catch (Exception ex)
			{
				var logger = ServiceLocator.Default.Resolve<ISiteLogger>();

				logger?.Error(ex);
			}
		}

		/// <summary>
		/// Update the meeting
		/// </summary>
		/// <param name="connectionIds"></param>
		/// <returns></returns>
		public async Task UpdateMeeting(List<string> connectionIds)
		{
			try
			{
				using (var service = ServiceLocator.Default.Resolve<IMeetingTrackerService>())
				{
					// The list goes to the service as given, including null or empty.
					await Task.Run(() => service.UpdateConnectionAsync(connectionIds));
				}
			}
			catch (Exception ex)
			{
				var logger = ServiceLocator.Default.Resolve<ISiteLogger>();

				logger?.Error(ex);
			}
		}

		#region Telemetry 
		public async Task Telemetry(TelemetryKeys typeKey, List<KeyValuePair<string, object>> dataValue)
		{
			try
			{
				using (var telemetryService = ServiceLocator.Default.Resolve<ITelemetryService>())
				{
					// DateTimeOffset.Now is read when the lambda runs, so the timestamp uses
					// server time and offset, not the client's.
					await Task.Run(() => telemetryService.AddTelemetryDataAsync(typeKey, dataValue, DateTimeOffset.Now));
				}
			}
			catch (Exception ex)
			{
				var logger = ServiceLocator.Default.Resolve<ISiteLogger>();

				logger?.Error(ex);
			}
		}
		#endregion


	}
}
