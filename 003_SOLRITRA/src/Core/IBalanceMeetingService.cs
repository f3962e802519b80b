/*
 * Resolves the server for a meeting, clears that assignment, and finds a chat server, all by async
 * calls.
 */
namespace SOLRITRA.Core
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;

    public interface IBalanceMeetingService : IDisposable
    {
        Task<string> GetMeetingServerAsync(Guid meetingId, CancellationToken cancel = default(CancellationToken));

        Task ClearMeetingServerAsync(Guid meetingId, CancellationToken cancel = default(CancellationToken));

        Task<string> GetUnloadedChatServerAsync(CancellationToken cancel = default(CancellationToken));
    }
}
