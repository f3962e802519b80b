/*
 * Manages the webinar state, settings and pin of a meeting.
 */
namespace SOLRITRA.Core
{
    using SOLRITRA.Core.Entities;
    using System;
    using System.Threading;
    using System.Threading.Tasks;

    public interface IWebinarService : IDisposable
    {
        /// <summary>
        /// The force flag is passed along with the webinar identifier.
        /// </summary>
        Task SetMeetingWebinarStartedAsync(Guid meetingId, string webinarIdentifier, bool force, CancellationToken cancel = default(CancellationToken));

        Task<MeetingWebinarInfo> GetMeetingWebinarInfoAsync(Guid meetingId, CancellationToken cancel = default(CancellationToken));

        Task<bool> SetMeetingWebinarSettingsAsync(Guid meetingId, WebinarSettingsInfo settings, CancellationToken cancel = default(CancellationToken));

        /// <summary>
        /// Returns the new pin as a string.
        /// </summary>
        Task<string> ResetMeetingPinAsync(Guid meetingId, CancellationToken cancel = default(CancellationToken));
    }
}
