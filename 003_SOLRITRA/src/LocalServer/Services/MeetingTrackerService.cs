using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using SOLRITRA.Core;
using SOLRITRA.Core.Entities;

namespace SOLRITRA.LocalServer.Services
{
    /// <summary>
    /// Implements IMeetingTrackerService without recording anything: a local server holds one meeting,
    /// whose connections the hub keeps itself, and nothing reads connection records back.
    /// </summary>
    public class MeetingTrackerService : IMeetingTrackerService
    {
        public Task StartConnectionAsync(Guid meetingId, MeetingConnectionInfo connectionInfo, CancellationToken cancel = default(CancellationToken))
        {
            return Task.CompletedTask;
        }

        public Task EndConnectionAsync(string connectionId, CancellationToken cancel = default(CancellationToken))
        {
            return Task.CompletedTask;
        }

        public Task UpdateConnectionAsync(IEnumerable<string> connectionIds, CancellationToken cancel = default(CancellationToken))
        {
            return Task.CompletedTask;
        }

        public Task ClearConnectionsAsync(Guid meetingId, CancellationToken cancel = default(CancellationToken))
        {
            return Task.CompletedTask;
        }

        public Task ClearAllConnectionsAsync(CancellationToken cancel = default(CancellationToken))
        {
            return Task.CompletedTask;
        }

        public Task UpdateMeetingDataAsync(Guid meetingId, bool hasData, int documentsCount, CancellationToken cancel = default(CancellationToken))
        {
            return Task.CompletedTask;
        }

        public void Dispose()
        {
        }
    }
}
