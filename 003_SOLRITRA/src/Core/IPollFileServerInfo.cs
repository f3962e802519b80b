/*
 * Keeps the file records of each poll. Every method reports its result as a bool or a record.
 */
namespace SOLRITRA.Core
{
    using SOLRITRA.Core.Entities;
    using System;
    using System.Threading;
    using System.Threading.Tasks;

    public interface IPollFileServerInfo : IDisposable
    {
        Task<PollFileServerInfo> TryGetPollFileInfoAsync(Guid pollId, Guid fileId, CancellationToken cancel = default(CancellationToken));

        Task<bool> TrySavePollFileInfoAsync(Guid pollId, PollFileServerInfo pollFileInfo, CancellationToken cancel = default(CancellationToken));

        Task<bool> TryDeletePollFileInfoAsync(Guid pollId, PollFileServerInfo pollFileInfo, CancellationToken cancel = default(CancellationToken));

        Task<bool> TryDeleteAllPollFileInfoAsync(Guid pollId, CancellationToken cancel = default(CancellationToken));
    }
}
