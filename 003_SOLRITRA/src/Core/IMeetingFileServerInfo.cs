/*
 * Keeps the file records of each meeting and reports the remaining quota as an int. Quota is given
 * at three levels: the meeting, one device in it, and all the meetings of one owner.
 */
namespace SOLRITRA.Core
{
    using SOLRITRA.Core.Entities;
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using System.Threading.Tasks;

    public interface IMeetingFileServerInfo : IDisposable
    {
        Task<MeetingFileServerInfo> TryGetMeetingFileInfoAsync(Guid meetingId, Guid fileId, CancellationToken cancel = default(CancellationToken));

        Task<bool> TrySaveMeetingFileInfoAsync(Guid meetingId, MeetingFileServerInfo meetingFileInfo, CancellationToken cancel = default(CancellationToken));

        Task<bool> TryDeleteMeetingFileInfoAsync(Guid meetingId, MeetingFileServerInfo meetingFileInfo, CancellationToken cancel = default(CancellationToken));

        /// <summary>
        /// When excludeIds is given, those records are kept.
        /// </summary>
        Task<bool> TryDeleteAllMeetingFileInfoAsync(Guid meetingId, IEnumerable<Guid> excludeIds = null, CancellationToken cancel = default(CancellationToken));

        Task<int> GetAvailableMeetingQuotaAsync(Guid meetingId, CancellationToken cancel = default(CancellationToken));

        Task<int> GetAvailableMeetingQuotaForDeviceAsync(Guid meetingId, string deviceUniqueId, CancellationToken cancel = default(CancellationToken));

        /// <summary>
        /// This is keyed by owner id, not by meeting.
        /// </summary>
        Task<int> GetAvailableMeetingsQuotaForUserAsync(string ownerId, CancellationToken cancel = default(CancellationToken));
    }
}
