/*
 * Creates, deletes and pages through a meeting's chat messages. It also deletes a whole chat and
 * fetches user avatars.
 */
namespace SOLRITRA.Core
{
    using SOLRITRA.Core.Entities;
    using System;
    using System.Threading;
    using System.Threading.Tasks;

    public interface IMeetingChatService : IDisposable
    {
        /// <summary>
        /// The file id is optional and defaults to null. The user-message variant below adds a
        /// deviceUniqueId.
        /// </summary>
        Task<MeetingChatMessageInfo> CreateChatMessageAsync(Guid meetingId, MeetingUser user, string message, Guid? fileId = null, CancellationToken cancel = default(CancellationToken));

        Task<MeetingChatMessageInfo> CreateChatUserMessageAsync(Guid meetingId, MeetingUser user, string deviceUniqueId, string message, Guid? fileId = null, CancellationToken cancel = default(CancellationToken));

        Task<bool> DeleteChatMessageAsync(Guid meetingId, Guid messageId, MeetingUser callerUser, CancellationToken cancel = default(CancellationToken));

        Task<bool> DeleteChatUserMessageAsync(Guid meetingId, Guid messageId, MeetingUser callerUser, string deviceUniqueId, CancellationToken cancel = default(CancellationToken));

        /// <summary>
        /// The start message id and the length are both nullable, so either can be left out.
        /// </summary>
        Task<MeetingChatHistory> GetChatHistoryAsync(Guid meetingId, Guid? startMessageId, int? length, CancellationToken cancel = default(CancellationToken));

        Task DeleteChatAsync(Guid meetingId, CancellationToken cancel = default(CancellationToken));

        /// <summary>
        /// Returns the avatar bytes paired with a string.
        /// </summary>
        Task<Tuple<byte[], string>> GetChatUserAvatarAsync(string userId, CancellationToken cancel = default(CancellationToken));
    }
}
