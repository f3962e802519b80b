/*
 * Declares two disposable, cancellable contracts for meeting files. IFileServer stores, fetches
 * and deletes file content together with its MeetingFileInfo and checks upload size against a
 * quota. IFileServerMeetingInfo handles only the file metadata, through Try-style calls.
 */
using SOLRITRA.Core.Entities;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace SOLRITRA.Core
{
	public interface IFileServer : IDisposable
	{
		// files
		Task<Tuple<MeetingFileInfo, byte[]>> GetFileAsync(Guid fileId, Guid meetingId, CancellationToken cancel = default);
		Task SetFileAsync(MeetingFileInfo meetingFileInfo, Guid meetingId, byte[] data, CancellationToken cancel = default);
		/// <summary>
		/// Takes raw multipart HTTP content and returns the info of each file it stores for the
		/// given user.
		/// </summary>
		Task<List<MeetingFileInfo>> SetFilesAsync(Guid meetingId, string userUniqueId, HttpContent multipartContent, CancellationToken cancel = default);
		Task CheckIsInQuotaAsync(Guid meetingId, string userUniqueId, int length, CancellationToken cancel = default);
		Task<bool> DeleteFilesAsync(Guid meetingId, Guid[] filesIds, CancellationToken cancel = default);
		/// <summary>
		/// excludeIds may be left null.
		/// </summary>
		Task<bool> DeleteAllFilesAsync(Guid meetingId, List<Guid> excludeIds = null, CancellationToken cancel = default);
	}

	public interface IFileServerMeetingInfo : IDisposable
	{
		/// <summary>
		/// Try-style lookups and writes report their outcome as a result value rather than as the
		/// task's only signal.
		/// </summary>
		Task<MeetingFileInfo> TryGetFileInfoAsync(Guid meetingId, Guid fileId, CancellationToken cancel = default);
		Task<bool> TrySaveFileInfoAsync(Guid meetingId, MeetingFileInfo meetingFileInfo, CancellationToken cancel = default);
		Task<bool> TryDeleteFileInfoAsync(Guid meetingId, MeetingFileInfo meetingFileInfo, CancellationToken cancel = default);
	}
}
