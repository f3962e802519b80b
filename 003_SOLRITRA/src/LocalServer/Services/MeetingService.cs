/*
 * Serves meeting data for one local meeting: addons come from fixed values plus the chat flag in
 * LocalService.Default, and validation accepts only the meeting id held there.
 */
using SOLRITRA.Core;
using SOLRITRA.Core.Entities;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace SOLRITRA.LocalServer.Services
{
	public class MeetingService : IMeetingService, IDisposable
	{
		private static MeetingService _default;

		/// <inheritdoc />
		public Task<MeetingAddons> GetMeetingAddonsAsync(Guid meetingId, CancellationToken cancel = default)
		{
			// Chat is the only feature that can be on, and it follows the local service setting;
			// writers are capped at four, with no writer list.
			return Task.FromResult(new MeetingAddons { WebConferenceEnabled = false, MagoCastEnabled = false, ChatEnabled = LocalService.Default.ChatEnabled, WebinarEnabled = false, Style = default, MaxWriters = 4, WriterUsersIds = null });
		}

		/// <inheritdoc />
		public Task ValidateMeetingAsync(Guid meetingId, CancellationToken cancel = default)
		{
			if (LocalService.Default.MeetingId != meetingId)
				throw new CodedException("A23", "Invalid MeetingId");
			return Task.CompletedTask;
		}

		public void Dispose()
		{
		}
	}
}
