/*
 * Stores and deletes meeting files on an Azure file share, with one directory per meeting and each
 * file named by its id. A file-info record is kept through meetingFileServerInfo in step with the
 * share. Saving checks the meeting quota, makes sure the meeting directory exists, writes the info
 * record and then uploads the bytes. Removal deletes each listed file from the share, any local
 * PDF copy with the same id, and its info record.
 */
using Microsoft.Azure.Storage;
using Microsoft.Azure.Storage.File;
using SOLRITRA.Core.Common;
using SOLRITRA.Core.Entities;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace SOLRITRA.Core.Services
{
	public partial class AzureFileStorage : StorageBase, IMeetingFileServer, IDisposable, IGlobalChatFileServer, IPollFileServer
    {
		public async Task SaveFileAsync(Guid meetingId, MeetingFileServerInfo meetingFileInfo, byte[] data, CancellationToken cancel = default)
		{
			if(meetingFileServerInfo == null) throw new Exception("IMeetingFileServerInfo not registered");

			// The stored length comes from the data itself, so a 2048-byte array is recorded and
			// quota-checked as 2048 whatever length the caller set.
			meetingFileInfo.Lenght = data.Length;

			await CheckIsInMeetingQuotaAsync(meetingId, meetingFileInfo.DeviceUniqueId, meetingFileInfo.Lenght, cancel);

			CloudFileDirectory meetingDir = await GetMeetingDirectoryAsync(meetingId, cancel);

			if(meetingDir == null) throw new Exception($"Cannot find root directory {azureShare}");

			bool hasDirectory = await meetingDir.ExistsAsync(cancel);

			if(!hasDirectory) await meetingDir.CreateAsync(cancel);

			// Checked again after creation so that a directory that still does not exist stops the
			// save before any info record is written.
			if(!await meetingDir.ExistsAsync(cancel)) throw new Exception($"Cannot create meeting directory for meeting {meetingId}");

			// The info record is written before the bytes are uploaded.
			if(!await meetingFileServerInfo.TrySaveMeetingFileInfoAsync(meetingId, meetingFileInfo, cancel)) throw new Exception($"Unable to save file info {meetingFileInfo.FileId} for meeting {meetingId}");

			// The file id is the share file name, which is how removal finds the file later.
			string fileName = meetingFileInfo.FileId.ToString();
			CloudFile cloudFile = meetingDir.GetFileReference(fileName);

			await cloudFile.UploadFromByteArrayAsync(data, 0, data.Length, cancel);
		}
		public async Task<bool> RemoveMeetingFilesAsync(Guid meetingId, IEnumerable<Guid> filesIds, CancellationToken cancel)
		{
			if(meetingFileServerInfo == null) throw new Exception("IMeetingFileServerInfo not registered");

			CloudFileDirectory rootDir = await GetRootDirectoryAsync(cancel);
			if(rootDir == null) throw new Exception($"Cannot find root directory {azureShare}");

			// Becomes true if at least one file or info record is removed, and stays false when
			// none of the listed ids were found.
			bool result = false;

			CloudFileDirectory meetingDir = rootDir.GetDirectoryReference(meetingId.ToString());
			if(meetingDir == null) return result;

			foreach(var fileId in filesIds)
			{
				// Checked once per file, so a cancel leaves the earlier files in the list already
				// removed.
				cancel.ThrowIfCancellationRequested();

				CloudFile file = (CloudFile)meetingDir.GetFileReference(fileId.ToString());
				bool exists = false;
				if(file != null)
					exists = await file.ExistsAsync(cancel);

				if(exists)
				{
					await file.DeleteAsync(cancel);
					result = true;
				}

				// Any error while deleting the local PDF copy is ignored, so it cannot stop
				// removal from the share or of the info record.
				try
				{
					string fileLocalPath = FileUtils.GetAbsolutePath("{AppFolder}/PdfToImage") + @"\" + fileId.ToString() + ".pdf";
					if(File.Exists(fileLocalPath))
						File.Delete(fileLocalPath);
				}
				catch { }

				// Only FileId is set on the record passed in, and the info record is removed even
				// when no share file existed.
				bool removed = await meetingFileServerInfo.TryDeleteMeetingFileInfoAsync(meetingId, new MeetingFileServerInfo { FileId = fileId }, cancel);
				if(removed)
					result = true;
			}

			return result;
		}

		/// <summary>
		/// The interface's store and delete of meeting files are the fuller versions above.
		/// </summary>
		Task IMeetingFileServer.SetMeetingFileAsync(MeetingFileServerInfo fileServerInfo, Guid meetingId, byte[] data, CancellationToken cancel) => SaveFileAsync(meetingId, fileServerInfo, data, cancel);
		Task<bool> IMeetingFileServer.DeleteMeetingFilesAsync(Guid meetingId, IEnumerable<Guid> filesIds, CancellationToken cancel) => RemoveMeetingFilesAsync(meetingId, filesIds, cancel);
	}
}
