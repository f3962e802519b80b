/*
 * Adds or updates, deletes, and reads the polls of a user.
 */
namespace SOLRITRA.Core
{
    using SOLRITRA.Core.Entities;
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using System.Threading.Tasks;

    public interface IPollsService : IDisposable
    {
        /// <summary>
        /// None of these methods gives the CancellationToken a default, so callers must always pass
        /// one.
        /// </summary>
        Task AddOrUpdatePollAsync(PollInfo pollRequest, string userId, CancellationToken cancel);
        Task<bool> DeletePollAsync(Guid poolId, string userId, CancellationToken cancel);
        Task<PollInfo> GetPollAsync(Guid poolId, string userId, CancellationToken cancel);
        Task<List<PollInfo>> GetPollsAsync(string userId, CancellationToken cancel);
    }
}
