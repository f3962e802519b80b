/*
 * Stores and serves the files of each poll, and deletes them all at once.
 */
namespace SOLRITRA.Core
{
    using SOLRITRA.Core.Entities;
    using System;
    using System.Collections.Generic;
    using System.Net.Http;
    using System.Threading;
    using System.Threading.Tasks;

    public interface IPollFileServer : IDisposable
    {
        /// <summary>
        /// Returns the file record paired with its bytes.
        /// </summary>
        Task<Tuple<PollFileServerInfo, byte[]>> GetPollFileAsync(Guid fileId, Guid pollId, CancellationToken cancel = default(CancellationToken));

        Task<bool> SetPollFileAsync(PollFileServerInfo fileServerInfo, Guid pollId, byte[] data, CancellationToken cancel = default(CancellationToken));

        /// <summary>
        /// Reads the files from an HttpRequestMessage and returns one list of records.
        /// </summary>
        Task<List<PollFileServerInfo>> SetPollFilesAsync(Guid pollId, HttpRequestMessage request, CancellationToken cancel = default(CancellationToken));

        Task<bool> DeleteAllPollFilesAsync(Guid pollId, CancellationToken cancel = default(CancellationToken));
    }
}
