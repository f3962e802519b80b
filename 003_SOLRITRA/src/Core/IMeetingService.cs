/*
 * Reads a meeting's addons and validates a meeting asynchronously.
 */
namespace SOLRITRA.Core
{
    using SOLRITRA.Core.Entities;
    using System;
    using System.Threading;
    using System.Threading.Tasks;

    public interface IMeetingService : IDisposable
    {
        Task<MeetingAddons> GetMeetingAddonsAsync(Guid meetingId, CancellationToken cancel = default(CancellationToken));

        Task ValidateMeetingAsync(Guid meetingId, CancellationToken cancel = default(CancellationToken));
    }
}
