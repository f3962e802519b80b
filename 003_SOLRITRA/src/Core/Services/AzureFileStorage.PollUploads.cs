/*
 * Deletes global chat files from an Azure file share and uploads poll files from multipart HTTP
 * requests into a folder per poll. Deletion removes each file from the "GlobalChatFiles" directory
 * and then asks globalChatFileServerInfo to drop its record. Upload saves each part's record
 * through pollFileServerInfo before writing its bytes to the share. The explicit IPollFileServer
 * method only forwards to the upload method with its arguments reordered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Azure;
using Microsoft.Azure.Storage;
using Microsoft.Azure.Storage.File;
using SOLRITRA.Core.Common;
using SOLRITRA.Core.Entities;
using System.Net.Http;

namespace SOLRITRA.Core.Services {
	public partial class AzureFileStorage : StorageBase, IMeetingFileServer, IDisposable, IGlobalChatFileServer, IPollFileServer {
		public async Task<bool> DeleteGlobalChatFilesAsync(IEnumerable<Guid> filesIds, CancellationToken cancel) {
			if (globalChatFileServerInfo == null) throw new Exception("IGlobalChatFileServerInfo not registered");
			CloudFileDirectory directroy = await GetRootDirectoryAsync(cancel);
			if (directroy == null) {
				throw new Exception(string.Concat("Cannot find root directory ", azureShare));
			}

			// Becomes true if any share file or any record is removed, so an empty id list returns
			// false.
			bool result = false;
			directroy = directroy.GetDirectoryReference("GlobalChatFiles");
			if (directroy != null) {
				foreach (Guid fileId in filesIds) {
					// Cancellation is checked before each id, and ids already processed stay
					// deleted.
					cancel.ThrowIfCancellationRequested();
					CloudFile file = directroy.GetFileReference(fileId.ToString());
					if (file != null) {
						if (await file.ExistsAsync(cancel)) {
							await file.DeleteAsync(cancel);
							result = true;
						}
					}

					// The record is removed even when the share file does not exist, so records
					// without a file are still cleared.
					if (await globalChatFileServerInfo.TryDeleteGlobalChatFileInfoAsync(fileId, cancel)) {
						result = true;
					}
				}
			}

			return result;
		}

		public async Task<List<PollFileServerInfo>> UploadPollFilesAsync(HttpRequestMessage request, Guid pollId, CancellationToken cancel) {
			if (request?.Content == null || !request.Content.IsMimeMultipartContent()) {
				throw new Exception("Unsupported media type");
			}

			var provider = new MultipartMemoryStreamProvider();
			List<PollFileServerInfo> result = new List<PollFileServerInfo>();
			await request.Content.ReadAsMultipartAsync(provider, cancel);
			foreach (HttpContent file in provider.Contents) {
				cancel.ThrowIfCancellationRequested();
				// Parts without a file name, such as plain form fields, are skipped.
				if (string.IsNullOrEmpty(file.Headers.ContentDisposition.FileName)) {
					continue;
				}

				var fileGuid = Guid.NewGuid();
				var bytes = await file.ReadAsByteArrayAsync();
				cancel.ThrowIfCancellationRequested();
				// CustomData and FileType come from request headers, so every file in one request
				// shares them; FileType defaults to PollFile when the header is absent, with
				// Unknown as the conversion fallback.
				var info = new PollFileServerInfo {
					Name = file.Headers.ContentDisposition.FileName.Replace("\"", string.Empty),
					FileId = fileGuid,
					Lenght = bytes.Length,
					CustomData = request.Headers.Contains("CustomData") ? request.Headers.GetValues("CustomData")?.FirstOrDefault() : null,
					FileType = Converter.ToEnum(request.Headers.Contains("FileType") ? request.Headers.GetValues("FileType")?.FirstOrDefault() : FileType.PollFile.ToString(), FileType.Unknown),
				};

				// A failed save throws and stops the loop, leaving files already uploaded in
				// place.
				var save = await pollFileServerInfo.TrySavePollFileInfoAsync(pollId, info, cancel);
				if (!save) {
					throw new Exception("Unable to save file info " + info.FileId.ToString() + " for poll " + pollId.ToString());
				}

				var dir = await GetOrCreatePollFolderAsync(pollId, cancel);
				// The stored name is the new guid, so client file names never collide on the
				// share.
				await dir.GetFileReference(Converter.ToString(fileGuid, null)).UploadFromByteArrayAsync(bytes, 0, bytes.Length, cancel);
				result.Add(info);
			}

			return result;
		}

		/// <summary>
		/// The interface's upload of a multipart request is this fuller version.
		/// </summary>
		Task<List<PollFileServerInfo>> IPollFileServer.SetPollFilesAsync(Guid pollId, HttpRequestMessage request, CancellationToken cancel) => UploadPollFilesAsync(request, pollId, cancel);
	}
}
