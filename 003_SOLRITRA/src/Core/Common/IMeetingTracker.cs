/*
 * Declares a disposable, asynchronous contract for tracking live connections per meeting and
 * recording meeting data state, with every call cancellable.
 */
using SOLRITRA.Core.Entities;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace SOLRITRA.Core.Common
{
	public interface IMeetingTracker : IDisposable
	{
		Task StartConnectionAsync(Guid meetingId, ConnectionInfo connectionInfo, CancellationToken cancel = default);
		/// <summary>
		/// Only the start call names the meeting; later calls identify a connection by its string
		/// id alone.
		/// </summary>
		Task EndConnectionAsync(string connectionId, CancellationToken cancel = default);
		Task UpdateConnectionAsync(string connectionId, CancellationToken cancel = default);
		Task ClearConnectionsAsync(Guid meetingId, CancellationToken cancel = default);
		Task ClearAllConnectionsAsync(CancellationToken cancel = default);
		Task UpdateMeetingDataAsync(Guid meetingId, bool hasData, int documentsCount, CancellationToken cancel = default);
	}
}
