/*
 * Issues meeting tokens and gives a meeting's client pin and shared link. It also closes a
 * meeting.
 */
namespace SOLRITRA.Core
{
    using SOLRITRA.Core.Entities;
    using System;
    using System.Threading;
    using System.Threading.Tasks;

    public interface IMeetingAuthManager : IDisposable
    {
        /// <summary>
        /// Here the meeting is a string, while the other methods take a Guid. The token is built
        /// from pin, nickname, device, OS, app and API versions and user id.
        /// </summary>
        Task<MeetingAuthToken> CreateMeetingTokenAsync(string meeting, string pin, string userNickname, string deviceUniqueId, string deviceOs, string appVersion, string apiVersion, string userId, CancellationToken cancel = default(CancellationToken));

        Task<string> GetClientPinAsync(Guid meetingId, CancellationToken cancel = default(CancellationToken));

        Task CloseMeetingAsync(Guid meetingId, CancellationToken cancel = default(CancellationToken));

        /// <summary>
        /// Returns three strings as a Tuple.
        /// </summary>
        Task<Tuple<string, string, string>> GetMeetingSharedLinkAsync(Guid meetingId, CancellationToken cancel = default(CancellationToken));
    }
}
