/*
 * Saves polls and user responses for a meeting and builds aggregate and detailed reports.
 */
namespace SOLRITRA.Core
{
    using SOLRITRA.Core.Entities;
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using System.Threading.Tasks;

    public interface IMeetingPollService : IDisposable
    {
        Task<bool> SetPollAsync(Guid meetingId, MeetingUser user, PollInfo pollInfo, CancellationToken cancel = default(CancellationToken));

        /// <summary>
        /// Responses are saved and read for each meeting and user, and are cleared for the whole
        /// meeting at once.
        /// </summary>
        Task<bool> SetPollResponseAsync(Guid meetingId, MeetingUser user, UserPollItemResponse userPollresponse, CancellationToken cancel = default(CancellationToken));

        Task<List<UserPollItemResponse>> GetPollResponsesAsync(Guid meetingId, MeetingUser user, CancellationToken cancel = default(CancellationToken));

        Task<bool> DeleteAllPollResponsesAsync(Guid meetingId, CancellationToken cancel = default(CancellationToken));

        /// <summary>
        /// The reports are keyed only by poll id, with no meeting id.
        /// </summary>
        Task<List<PollReportAggregate>> GetReportAggregateAsync(Guid pollId, CancellationToken cancel = default(CancellationToken));

        Task<List<PollReportDetailed>> GetReportDetailedAsync(Guid pollId, CancellationToken cancel = default(CancellationToken));
    }
}
