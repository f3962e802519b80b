/*
 * Stores and serves chat files for users and groups, checks their size against a user's quota, and
 * deletes them in batches.
 */
namespace SOLRITRA.Core
{
    using SOLRITRA.Core.Entities;
    using System;
    using System.Collections.Generic;
    using System.Net.Http;
    using System.Threading;
    using System.Threading.Tasks;

    public interface IGlobalChatFileServer : IDisposable
    {
        /// <summary>
        /// Returns no value. The length is checked against the quota of the given user id.
        /// </summary>
        Task CheckIsInGlobalChatQuotaAsync(string userId, int length, CancellationToken cancel = default(CancellationToken));

        Task<Tuple<ChatFileServerInfo, byte[]>> GetGlobalChatFileAsync(Guid fileId, CancellationToken cancel = default(CancellationToken));

        /// <summary>
        /// Takes the files from an HttpRequestMessage. The isGroup flag says whether destinationId
        /// is a group.
        /// </summary>
        Task<List<ChatFileServerInfo>> SetGlobalChatFilesAsync(string userId, string destinationId, bool isGroup, HttpRequestMessage request, CancellationToken cancel = default(CancellationToken));

        Task<bool> DeleteGlobalChatFilesAsync(IEnumerable<Guid> filesIds, CancellationToken cancel = default(CancellationToken));
    }
}
