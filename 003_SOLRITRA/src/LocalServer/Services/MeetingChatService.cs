using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SOLRITRA.Core;
using SOLRITRA.Core.Common;
using SOLRITRA.Core.Entities;
using SOLRITRA.Core.Extensions;
using SOLRITRA.LocalServer.Entities;

namespace SOLRITRA.LocalServer.Services
{
    /// <summary>
    /// Keeps the meeting chat in the MeetingChatMessages table of the local database; an attached file is
    /// described from the MeetingFilesInfo table.
    /// </summary>
    public class MeetingChatService : IMeetingChatService
    {
        private readonly string storageFolderPath;
        private LocalServerDbContext _Entities;
        private LocalServerDbContext Entities => _Entities ?? (_Entities = new LocalServerDbContext(Path.Combine(storageFolderPath, "LocalDB.db")));

        public MeetingChatService()
        {
            using (var settingsService = ServiceLocator.Default.Resolve<ISettingsService>())
            {
                storageFolderPath = FileUtils.GetAbsolutePath(settingsService.TryGetValue("StorageFolder", @"{Temp}\SolritraServer\"));
            }
        }

        public void Dispose()
        {
            _Entities?.Dispose();
            _Entities = null;
        }

        public Task<MeetingChatMessageInfo> CreateChatMessageAsync(Guid meetingId, MeetingUser user, string message, Guid? fileId = null, CancellationToken cancel = default(CancellationToken))
        {
            return CreateChatUserMessageAsync(meetingId, user, user.DeviceUniqueId, message, fileId, cancel);
        }

        /// <summary>
        /// Stores a message sent from the given device.
        /// </summary>
        public async Task<MeetingChatMessageInfo> CreateChatUserMessageAsync(Guid meetingId, MeetingUser user, string deviceUniqueId, string message, Guid? fileId = null, CancellationToken cancel = default(CancellationToken))
        {
            var item = new MeetingChatMessage
            {
                MessageId = Guid.NewGuid().ToString(),
                MeetingId = meetingId.ToString(),
                DeviceUniqueId = deviceUniqueId ?? string.Empty,
                UserId = user.UserId,
                UserNickname = user.UserNickname ?? string.Empty,
                TextMessage = message,
                FileId = fileId?.ToString(),
                CreationDate = DateTimeOffset.Now.LocalDateTime.ToString("yyyy-MM-dd HH:mm:ss.fffffff")
            };
            Entities.MeetingChatMessages.Add(item);
            await Entities.SaveChangesAsync(cancel);

            return await ToMessageInfoAsync(item, cancel);
        }

        /// <summary>
        /// A message is deleted by the device that sent it or by a moderator.
        /// </summary>
        public Task<bool> DeleteChatMessageAsync(Guid meetingId, Guid messageId, MeetingUser callerUser, CancellationToken cancel = default(CancellationToken))
        {
            return DeleteAsync(meetingId, messageId, m => callerUser.IsModerator || m.DeviceUniqueId == callerUser.DeviceUniqueId, cancel);
        }

        /// <summary>
        /// Deletes a message only when it was sent from the given device.
        /// </summary>
        public Task<bool> DeleteChatUserMessageAsync(Guid meetingId, Guid messageId, MeetingUser callerUser, string deviceUniqueId, CancellationToken cancel = default(CancellationToken))
        {
            return DeleteAsync(meetingId, messageId, m => m.DeviceUniqueId == deviceUniqueId, cancel);
        }

        /// <summary>
        /// The last length messages (all when null) sent before startMessageId (from the newest when null),
        /// oldest first.
        /// </summary>
        public async Task<MeetingChatHistory> GetChatHistoryAsync(Guid meetingId, Guid? startMessageId, int? length, CancellationToken cancel = default(CancellationToken))
        {
            var meetingIdValue = meetingId.ToString();
            var messages = Entities.MeetingChatMessages.Where(m => m.MeetingId == meetingIdValue);
            var history = new MeetingChatHistory { MeetingId = meetingId, TotalRecords = await messages.CountAsync(cancel) };

            if (startMessageId.HasValue)
            {
                var startMessageIdValue = startMessageId.Value.ToString();
                var start = await messages.Where(m => m.MessageId == startMessageIdValue).Select(m => (int?)m.ID).FirstOrDefaultAsync(cancel);
                if (start.HasValue)
                    messages = messages.Where(m => m.ID < start.Value);
            }
            history.FilteredRecords = await messages.CountAsync(cancel);

            var page = messages.OrderByDescending(m => m.ID);
            var items = await (length.HasValue ? page.Take(length.Value) : page).ToListAsync(cancel);
            items.Reverse();
            foreach (var item in items)
                history.Messages.Add(await ToMessageInfoAsync(item, cancel));
            return history;
        }

        public async Task DeleteChatAsync(Guid meetingId, CancellationToken cancel = default(CancellationToken))
        {
            var meetingIdValue = meetingId.ToString();
            Entities.MeetingChatMessages.RemoveRange(await Entities.MeetingChatMessages.Where(m => m.MeetingId == meetingIdValue).ToListAsync(cancel));
            await Entities.SaveChangesAsync(cancel);
        }

        /// <summary>
        /// A local server keeps no user profiles, so no user has an avatar.
        /// </summary>
        public Task<Tuple<byte[], string>> GetChatUserAvatarAsync(string userId, CancellationToken cancel = default(CancellationToken))
        {
            return Task.FromResult<Tuple<byte[], string>>(null);
        }

        private async Task<bool> DeleteAsync(Guid meetingId, Guid messageId, Func<MeetingChatMessage, bool> mayDelete, CancellationToken cancel)
        {
            var meetingIdValue = meetingId.ToString();
            var messageIdValue = messageId.ToString();
            var item = await Entities.MeetingChatMessages.FirstOrDefaultAsync(m => m.MeetingId == meetingIdValue && m.MessageId == messageIdValue, cancel);
            if (item == null || !mayDelete(item))
                return false;

            Entities.MeetingChatMessages.Remove(item);
            await Entities.SaveChangesAsync(cancel);
            return true;
        }

        private async Task<MeetingChatMessageInfo> ToMessageInfoAsync(MeetingChatMessage item, CancellationToken cancel)
        {
            ChatFile file = null;
            if (!string.IsNullOrEmpty(item.FileId))
            {
                var fileInfo = await Entities.MeetingFilesInfo.FirstOrDefaultAsync(f => f.MeetingId == item.MeetingId && f.FileId == item.FileId, cancel);
                file = new ChatFile { FileId = item.FileId.ToGuid(), Name = fileInfo?.Name, Lenght = fileInfo?.Lenght ?? 0, CustomData = fileInfo?.CustomData };
            }

            return new MeetingChatMessageInfo
            {
                MessageId = item.MessageId.ToGuid(),
                Message = item.TextMessage,
                File = file,
                CreationDate = DateTimeOffset.ParseExact(item.CreationDate, "yyyy-MM-dd HH:mm:ss.fffffff", CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal),
                User = new MeetingUser { DeviceUniqueId = item.DeviceUniqueId, UserId = item.UserId, UserNickname = item.UserNickname }
            };
        }
    }
}
