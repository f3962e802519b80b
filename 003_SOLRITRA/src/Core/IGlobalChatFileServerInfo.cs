/*
 * Keeps the file records for global chat files and gives per-user quota data. The Try methods
 * report their result as a bool or a record rather than as a plain void.
 */
namespace SOLRITRA.Core
{
    using SOLRITRA.Core.Entities;
    using System;
    using System.Threading;
    using System.Threading.Tasks;

    public interface IGlobalChatFileServerInfo : IDisposable
    {
        Task<ChatFileServerInfo> TryGetGlobalChatFileInfoAsync(Guid fileId, CancellationToken cancel = default(CancellationToken));

        Task<bool> TrySaveGlobalChatFileInfoAsync(ChatFileServerInfo meetingFileInfo, CancellationToken cancel = default(CancellationToken));

        Task<bool> TryDeleteGlobalChatFileInfoAsync(Guid fileId, CancellationToken cancel = default(CancellationToken));

        /// <summary>
        /// Returns a pair of a bool and an int for the given user.
        /// </summary>
        Task<Tuple<bool, int>> GetAvailableGlobalChatQuotaForUserAsync(string userId, CancellationToken cancel = default(CancellationToken));
    }
}
