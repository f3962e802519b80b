/*
 * Stores and serves a meeting's files, checks uploads against the meeting's quota for each device,
 * and deletes files by id or all at once.
 */
namespace SOLRITRA.Core
{
    using SOLRITRA.Core.Entities;
    using System;
    using System.Collections.Generic;
    using System.Net.Http;
    using System.Threading;
    using System.Threading.Tasks;

    public interface IMeetingFileServer : IDisposable
    {
        Task CheckIsInMeetingQuotaAsync(Guid meetingId, string deviceUniqueId, int length, CancellationToken cancel = default(CancellationToken));

        /// <summary>
        /// Returns the file record paired with its bytes, looked up by both file id and meeting id.
        /// </summary>
        Task<Tuple<MeetingFileServerInfo, byte[]>> GetMeetingFileAsync(Guid fileId, Guid meetingId, CancellationToken cancel = default(CancellationToken));

        /// <summary>
        /// Saves one file from a record and bytes. SetMeetingFilesAsync instead reads the files
        /// from an HttpRequestMessage and returns their records.
        /// </summary>
        Task SetMeetingFileAsync(MeetingFileServerInfo fileServerInfo, Guid meetingId, byte[] data, CancellationToken cancel = default(CancellationToken));

        Task<List<MeetingFileServerInfo>> SetMeetingFilesAsync(Guid meetingId, string deviceUniqueId, HttpRequestMessage request, CancellationToken cancel = default(CancellationToken));

        Task<bool> DeleteMeetingFilesAsync(Guid meetingId, IEnumerable<Guid> filesIds, CancellationToken cancel = default(CancellationToken));

        /// <summary>
        /// excludeIds defaults to null and lists the files to keep. The file-info store has the
        /// same parameter.
        /// </summary>
        Task<bool> DeleteAllMeetingFilesAsync(Guid meetingId, IEnumerable<Guid> excludeIds = null, CancellationToken cancel = default(CancellationToken));
    }
}
