/*
 * Tracks live connections for each meeting and records the meeting's data state.
 */
namespace SOLRITRA.Core
{
    using SOLRITRA.Core.Entities;
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using System.Threading.Tasks;

    public interface IMeetingTrackerService : IDisposable
    {
        /// <summary>
        /// A connection starts under a meeting id but ends by its connection id alone.
        /// </summary>
        Task StartConnectionAsync(Guid meetingId, MeetingConnectionInfo connectionInfo, CancellationToken cancel = default(CancellationToken));

        Task EndConnectionAsync(string connectionId, CancellationToken cancel = default(CancellationToken));

        /// <summary>
        /// Updates many connections in one call.
        /// </summary>
        Task UpdateConnectionAsync(IEnumerable<string> connectionIds, CancellationToken cancel = default(CancellationToken));

        /// <summary>
        /// Clears connections for one meeting, or for all meetings in ClearAllConnectionsAsync.
        /// </summary>
        Task ClearConnectionsAsync(Guid meetingId, CancellationToken cancel = default(CancellationToken));

        Task ClearAllConnectionsAsync(CancellationToken cancel = default(CancellationToken));

        /// <summary>
        /// Records whether the meeting has data and how many documents it holds.
        /// </summary>
        Task UpdateMeetingDataAsync(Guid meetingId, bool hasData, int documentsCount, CancellationToken cancel = default(CancellationToken));
    }
}
