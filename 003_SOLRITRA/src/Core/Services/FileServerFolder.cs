/*
 * Stores meeting, global chat and poll attachments as files on local disk under one configured
 * root folder, while each file's metadata goes through the meetingFileServerInfo,
 * globalChatFileServerInfo and pollFileServerInfo providers inherited from StorageBase. Meeting
 * files sit in a subfolder named by the meeting id, chat files in a shared GlobalChatFiles
 * subfolder and poll files in a subfolder named by the poll id, and every file on disk is named by
 * its Guid. Multipart uploads are first written to disk in full, then each part gets a metadata
 * record, a quota check for meetings and chat, and a metadata save. Reads return null unless both
 * the disk file and its metadata record exist. Every public method first throws if the provider it
 * needs is null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using SOLRITRA.Core.Common;
using SOLRITRA.Core.Entities;
using SOLRITRA.Core.Providers;

namespace SOLRITRA.Core.Services
{
    public class FileServerFolder : StorageBase, IMeetingFileServer, IGlobalChatFileServer, IPollFileServer
    {
        /// <summary>
        /// Absolute root folder, set once in the constructor; every meeting, chat and poll path is
        /// built from it with Path.Combine.
        /// </summary>
        private string storageFolderPath;

        public FileServerFolder()
        {
			// The settings service is used only to read one value and is disposed right after.
			using (var settingsService = ServiceLocator.Default.Resolve<ISettingsService>())
			{
                // Falls back to a {Temp}-based default when "StorageFolder" is not set, and
                // FileUtils.GetAbsolutePath turns the value into the root path used by all
                // methods.
                storageFolderPath = FileUtils.GetAbsolutePath(settingsService.TryGetValue<string>("StorageFolder", @"{Temp}\SolritraServer\"));
            }
        }

        /// <summary>
        /// Returns null instead of throwing when the file is absent on disk or has no metadata
        /// record; otherwise the whole file is read into memory.
        /// </summary>
        public async Task<Tuple<MeetingFileServerInfo, byte[]>> GetMeetingFileAsync(Guid fileId, Guid meetingId, CancellationToken cancel = default(CancellationToken))
        {
            if (meetingFileServerInfo == null)
                throw new Exception("IMeetingFileServerInfo not registered");

            string folderPath = Path.Combine(storageFolderPath, meetingId.ToString());
            // The existence check runs on the thread pool so the blocking file system call does
            // not hold the caller's thread.
            bool fileExisted = await Task.Run(() => File.Exists(Path.Combine(folderPath, fileId.ToString())));
            if (fileExisted == false)
                return null;

            // The disk file alone is not enough: a file without a metadata record is treated as
            // missing.
            MeetingFileServerInfo existed = await meetingFileServerInfo.TryGetMeetingFileInfoAsync(meetingId, fileId, cancel);
            if (existed == null)
                return null;

            // The entire file is buffered into one byte array, read with an 81920-byte buffer.
            byte[] data = await FileUtils.ReadAllBytesAsync(Path.Combine(folderPath, fileId.ToString()), 81920, cancel);
            return new Tuple<MeetingFileServerInfo, byte[]>(existed, data);
        }

        /// <summary>
        /// Saves every file part of a multipart request into the meeting folder and returns one
        /// metadata record per part, in the order the provider lists them.
        /// </summary>
        public async Task<List<MeetingFileServerInfo>> SetMeetingFilesAsync(Guid meetingId, string deviceUniqueId, HttpRequestMessage request, CancellationToken cancel = default(CancellationToken))
        {
            if (meetingFileServerInfo == null)
                throw new Exception("IMeetingFileServerInfo not registered");

            // A null request, missing content or non-multipart content is rejected before anything
            // touches the disk.
            if (request?.Content == null || request.Content.IsMimeMultipartContent() == false)
                throw new Exception("Unsupported media type");

            List<MeetingFileServerInfo> files = new List<MeetingFileServerInfo>();
            string folderPath = Path.Combine(storageFolderPath, meetingId.ToString());
            if (Directory.Exists(folderPath) == false)
                Directory.CreateDirectory(folderPath);

            // Checked again after creation so a folder that still does not exist fails here with a
            // clear message, not later inside the multipart reader.
            if (Directory.Exists(folderPath) == false)
                throw new Exception("Cannot create files directory");

            // The provider writes each part into folderPath. FileId is later parsed from the saved
            // file name, so the name the provider chooses becomes the file's id.
            CustomMultipartFormDataStreamProvider streamProvider = new CustomMultipartFormDataStreamProvider(folderPath);
            // All parts are written to disk here, before any quota check runs.
            await request.Content.ReadAsMultipartAsync(streamProvider, cancel);

            foreach (var fileData in streamProvider.FileData)
            {
                cancel.ThrowIfCancellationRequested();

                FileInfo localFileInfo = new FileInfo(fileData.LocalFileName);
                // Name strips the quotes from the Content-Disposition file name, so
                // "\"report.pdf\"" becomes report.pdf.
                MeetingFileServerInfo fileInfo = new MeetingFileServerInfo()
                {
                    Name = fileData.Headers.ContentDisposition.FileName.Replace("\"", string.Empty),
                    FileId = Path.GetFileNameWithoutExtension(fileData.LocalFileName).ToGuid(),
                    DeviceUniqueId = deviceUniqueId,
                };

                // Length is taken from the file as written on disk, not from any size the client
                // sent.
                fileInfo.Lenght = localFileInfo.Length.ToInteger();
                // CustomData and FileType come from request headers, not part headers, so every
                // file in one upload shares them. FileType falls back to Unknown when the header
                // is absent, and ToEnum is given Unknown as its default.
                fileInfo.CustomData = (request.Headers.Contains("CustomData") && request.Headers.GetValues("CustomData") != null) ? request.Headers.GetValues("CustomData").FirstOrDefault() : null;
                fileInfo.FileType = (request.Headers.Contains("FileType") && request.Headers.GetValues("FileType") != null) ? request.Headers.GetValues("FileType").FirstOrDefault().ToEnum<FileType>(FileType.Unknown) : FileType.Unknown;

                try
                {
                    // Quota is checked per file against its own length. On failure only this
                    // part's disk file is deleted before the exception is rethrown. Earlier parts
                    // in the same request keep their saved metadata.
                    await CheckIsInMeetingQuotaAsync(meetingId, fileInfo.DeviceUniqueId, fileInfo.Lenght, cancel);
                }
                catch
                {
                    if (localFileInfo.Exists)
                        localFileInfo.Delete();
                    throw;
                }

                // If the metadata save reports failure the method throws, and the part's file
                // stays on disk.
                bool saveResult = await meetingFileServerInfo.TrySaveMeetingFileInfoAsync(meetingId, fileInfo, cancel);
                if (saveResult == false)
                {
                    var msg = "Unable to save file info " + fileInfo.FileId;
                    throw new Exception(msg);
                }
                files.Add(fileInfo);
            }
            return files;
        }

        /// <summary>
        /// Stores one file from a byte array. Lenght is overwritten with data.Length, so the
        /// caller's value is ignored for both the quota check and the saved metadata.
        /// </summary>
        public async Task SetMeetingFileAsync(MeetingFileServerInfo meetingFileInfo, Guid meetingId, byte[] data, CancellationToken cancel = default(CancellationToken))
        {
            if (this.meetingFileServerInfo == null)
                throw new Exception("IMeetingFileServerInfo not registered");

            meetingFileInfo.Lenght = data.Length;
            // Quota is checked before the folder or the file is touched, so a rejected file leaves
            // nothing on disk.
            await CheckIsInMeetingQuotaAsync(meetingId, meetingFileInfo.DeviceUniqueId, meetingFileInfo.Lenght, cancel);

            string folderPath = Path.Combine(storageFolderPath, meetingId.ToString());
            if (Directory.Exists(folderPath) == false)
                Directory.CreateDirectory(folderPath);

            string filePath = Path.Combine(folderPath, meetingFileInfo.FileId.ToString());

            // Metadata is saved before the bytes are written. A failed save throws, so no file is
            // written.
            bool saveResult = await this.meetingFileServerInfo.TrySaveMeetingFileInfoAsync(meetingId, meetingFileInfo, cancel);
            if (saveResult == false)
            {
                var msg = "Unable to save file info " + meetingFileInfo.FileId + " for meeting " + meetingId.ToString();
                throw new Exception(msg);
            }

            await FileUtils.WriteAllBytesAsync(filePath, data, 81920, cancel);
        }

        /// <summary>
        /// Returns true if at least one disk file or one metadata record was removed. An empty id
        /// list returns false.
        /// </summary>
        public async Task<bool> DeleteMeetingFilesAsync(Guid meetingId, IEnumerable<Guid> filesIds, CancellationToken cancel = default(CancellationToken))
        {
            if (this.meetingFileServerInfo == null)
                throw new Exception("IMeetingFileServerInfo not registered");

            bool retunValue = false;
            var folderPath = Path.Combine(storageFolderPath, meetingId.ToString());
            foreach (Guid fileId in filesIds)
            {
                await Task.Run(() =>
                {
                    // Cancellation inside Task.Run throws OperationCanceledException, which
                    // surfaces through the await and stops the loop.
                    cancel.ThrowIfCancellationRequested();
                    string filePath = Path.Combine(folderPath, fileId.ToString());
                    if (File.Exists(filePath))
                    {
                        File.Delete(filePath);
                        retunValue = true;
                    }

                    // Removing the derived PDF is best effort. Any error is swallowed so it cannot
                    // stop the main file or metadata delete.
                    try
                    {
                        // The PDF path joins a backslash and "<id>.pdf" onto the PdfToImage
                        // folder, so file id X maps to PdfToImage\X.pdf.
                        string pdfFilePath = FileUtils.GetAbsolutePath("{AppFolder}/PdfToImage") + "\\" + fileId.ToString() + ".pdf";
                        if (File.Exists(pdfFilePath))
                            File.Delete(pdfFilePath);
                    }
                    catch
                    {
                    }
                });

                // Only FileId is set, because the metadata delete needs nothing else to find the
                // record.
                MeetingFileServerInfo fileInfo = new MeetingFileServerInfo() { FileId = fileId };
                bool metaDataCleaned = await this.meetingFileServerInfo.TryDeleteMeetingFileInfoAsync(meetingId, fileInfo, cancel);
                // Metadata is deleted even when no disk file existed, so stale records are still
                // cleaned.
                if (metaDataCleaned)
                    retunValue = true;
            }

            return retunValue;
        }

        /// <summary>
        /// Returns false without touching metadata when the meeting folder does not exist.
        /// Otherwise files and then metadata are removed, and the ids in excludeIds are kept.
        /// </summary>
        public async Task<bool> DeleteAllMeetingFilesAsync(Guid meetingId, IEnumerable<Guid> excludeIds = null, CancellationToken cancel = default(CancellationToken))
        {
            if (this.meetingFileServerInfo == null)
                throw new Exception("IMeetingFileServerInfo not registered");

            bool retunValue = false;
            string folderPath = Path.Combine(storageFolderPath, meetingId.ToString());
            if (Directory.Exists(folderPath))
            {
                // With a non-empty exclude list, files are removed one by one so the excluded ones
                // survive. With a null or empty list, the whole folder is removed at once.
                if (excludeIds != null && excludeIds.Any())
                {
                    await Task.Run(() =>
                    {
                        string[] filesNames = Directory.GetFiles(folderPath);
                        for (int i = 0; i < filesNames.Length; i++)
                        {
                            string file = filesNames[i];
                            cancel.ThrowIfCancellationRequested();
                            // Each file's id is parsed from its name without extension, which
                            // matches the Guid naming used on save.
                            Guid removedFileId = Path.GetFileNameWithoutExtension(file).ToGuid();
                            if (excludeIds.Contains(removedFileId))
                                continue;

                            if (File.Exists(file))
                            {
                                File.Delete(file);
                                retunValue = true;
                            }
                        }
                    });
                }
                else
                {
                    await Task.Run(() =>
                    {
                        cancel.ThrowIfCancellationRequested();
                        // Recursive delete removes the meeting folder with everything in it,
                        // including any subfolders.
                        Directory.Delete(folderPath, true);
                        retunValue = true;
                    });
                }

                // excludeIds is passed on unchanged, possibly null, so metadata cleanup keeps the
                // same set of files as the disk cleanup.
                bool filesMetaDataCleaned = await this.meetingFileServerInfo.TryDeleteAllMeetingFileInfoAsync(meetingId, excludeIds);
                if (filesMetaDataCleaned)
                    retunValue = true;
            }

            return retunValue;
        }

        /// <summary>
        /// Chat files share one folder and are keyed by file id alone, with no meeting or user
        /// subfolder.
        /// </summary>
        public async Task<Tuple<ChatFileServerInfo, byte[]>> GetGlobalChatFileAsync(Guid fileId, CancellationToken cancel = default(CancellationToken))
        {
            if (globalChatFileServerInfo == null)
                throw new Exception("IGlobalChatFileServerInfo not registered");

            string folderPath = Path.Combine(storageFolderPath, "GlobalChatFiles");
            string localFilePath = Path.Combine(folderPath, fileId.ToString());
            // The file must exist on disk and have a metadata record; either missing yields null.
            bool fileExisted = await Task.Run(() => File.Exists(localFilePath));
            if (fileExisted == false)
                return null;

            var existedInfo = await globalChatFileServerInfo.TryGetGlobalChatFileInfoAsync(fileId, cancel);
            if (existedInfo == null)
                return null;

            byte[] data = await FileUtils.ReadAllBytesAsync(localFilePath, 81920, cancel);
            return new Tuple<ChatFileServerInfo, byte[]>(existedInfo, data);
        }

        /// <summary>
        /// Works like the meeting upload, but quota is counted per uploading user, and each record
        /// also stores the destination and whether it is a group.
        /// </summary>
        public async Task<List<ChatFileServerInfo>> SetGlobalChatFilesAsync(string userId, string destinationId, bool isGroup, HttpRequestMessage request, CancellationToken cancel = default(CancellationToken))
        {
            if (globalChatFileServerInfo == null)
                throw new Exception("IGlobalChatFileServerInfo not registered");

            if (request?.Content == null || request.Content.IsMimeMultipartContent() == false)
                throw new Exception("Unsupported media type");

            string folderPath = Path.Combine(storageFolderPath, "GlobalChatFiles");
            List<ChatFileServerInfo> files = new List<ChatFileServerInfo>();
            if (Directory.Exists(folderPath) == false)
                Directory.CreateDirectory(folderPath);

            if (Directory.Exists(folderPath) == false)
                throw new Exception("Cannot create files directory");

            CustomMultipartFormDataStreamProvider streamProvider = new CustomMultipartFormDataStreamProvider(folderPath);
            // All parts land in the shared GlobalChatFiles folder before any per-file check runs.
            await request.Content.ReadAsMultipartAsync(streamProvider, cancel);

            foreach (var fileData in streamProvider.FileData)
            {
                FileInfo localFileInfo = new FileInfo(fileData.LocalFileName);
                ChatFileServerInfo fileInfo = new ChatFileServerInfo()
                {
                    Name = fileData.Headers.ContentDisposition.FileName.Replace("\"", string.Empty),
                    FileId = Path.GetFileNameWithoutExtension(fileData.LocalFileName).ToGuid(),
                    UserId = userId,
                };

                fileInfo.Lenght = localFileInfo.Length.ToInteger();
                // Header-derived CustomData and FileType apply equally to every part of the
                // request.
                fileInfo.CustomData = (request.Headers.Contains("CustomData") && request.Headers.GetValues("CustomData") != null) ? request.Headers.GetValues("CustomData").FirstOrDefault() : null;
                fileInfo.FileType = (request.Headers.Contains("FileType") && request.Headers.GetValues("FileType") != null) ? request.Headers.GetValues("FileType").FirstOrDefault().ToEnum<FileType>(FileType.Unknown) : FileType.Unknown;
                fileInfo.DestinationId = destinationId;
                fileInfo.IsGroup = isGroup;

                try
                {
                    // On a quota failure only this part's disk file is removed before rethrowing.
                    // Records saved for earlier parts stay.
                    await CheckIsInGlobalChatQuotaAsync(userId, fileInfo.Lenght, cancel);
                }
                catch
                {
                    if (localFileInfo.Exists)
                        localFileInfo.Delete();
                    throw;
                }

                // A failed metadata save throws and leaves this part's file on disk.
                bool saveResult = await globalChatFileServerInfo.TrySaveGlobalChatFileInfoAsync(fileInfo, cancel);
                if (saveResult == false)
                {
                    var msg = "Unable to save file info " + fileInfo.FileId;
                    throw new Exception(msg);
                }
                files.Add(fileInfo);
            }
            return files;
        }

        /// <summary>
        /// Returns true if any disk file or metadata record was removed for the given ids. An empty
        /// list returns false.
        /// </summary>
        public async Task<bool> DeleteGlobalChatFilesAsync(IEnumerable<Guid> filesIds, CancellationToken cancel = default(CancellationToken))
        {
            if (globalChatFileServerInfo == null)
                throw new Exception("IGlobalChatFileServerInfo not registered");

            bool retunValue = false;
            string folderPath = Path.Combine(storageFolderPath, "GlobalChatFiles");
            foreach (Guid fileId in filesIds)
            {
                await Task.Run(() =>
                {
                    // Unlike the meeting delete, cancellation here skips the disk delete quietly
                    // instead of throwing. The metadata call below still runs and receives the
                    // same token.
                    if (cancel.IsCancellationRequested)
                        return;

                    string filePath = Path.Combine(folderPath, fileId.ToString());
                    if (File.Exists(filePath))
                    {
                        File.Delete(filePath);
                        retunValue = true;
                    }
                });

                bool metaDataCleaned = await this.globalChatFileServerInfo.TryDeleteGlobalChatFileInfoAsync(fileId, cancel);
                if (metaDataCleaned)
                    retunValue = true;
            }

            return retunValue;
        }
        #region Polls

        /// <summary>
        /// Poll uploads run no quota check. FileType defaults to PollFile when the header is
        /// absent, but a header value that ToEnum cannot parse falls back to Unknown.
        /// </summary>
        public async Task<List<PollFileServerInfo>> SetPollFilesAsync(Guid pollId, HttpRequestMessage request, CancellationToken cancel = default(CancellationToken))
        {
            if (pollFileServerInfo == null)
                throw new Exception("IPollFileServerInfo not registered");

            if (request?.Content == null || request.Content.IsMimeMultipartContent() == false)
                throw new Exception("Unsupported media type");

            List<PollFileServerInfo> files = new List<PollFileServerInfo>();
            // The folder lookup finishes synchronously, and its result is taken with .Result. The
            // poll folder is created if it is missing.
            string folderPath = Task.Run(() => GetOrCreatePollFolderAsync(pollId, cancel)).Result;
            CustomMultipartFormDataStreamProvider streamProvider = new CustomMultipartFormDataStreamProvider(folderPath);
            await request.Content.ReadAsMultipartAsync(streamProvider, cancel);

            foreach (var fileData in streamProvider.FileData)
            {
                // Cancellation is checked before each part's metadata is saved. Parts already on
                // disk stay there.
                cancel.ThrowIfCancellationRequested();

                FileInfo localFileInfo = new FileInfo(fileData.LocalFileName);
                PollFileServerInfo fileInfo = new PollFileServerInfo()
                {
                    Name = fileData.Headers.ContentDisposition.FileName.Replace("\"", string.Empty),
                    FileId = Path.GetFileNameWithoutExtension(fileData.LocalFileName).ToGuid(),
                };

                fileInfo.Lenght = localFileInfo.Length.ToInteger();
                fileInfo.CustomData = (request.Headers.Contains("CustomData") && request.Headers.GetValues("CustomData") != null) ? request.Headers.GetValues("CustomData").FirstOrDefault() : null;
                fileInfo.FileType = (request.Headers.Contains("FileType") && request.Headers.GetValues("FileType") != null) ? request.Headers.GetValues("FileType").FirstOrDefault().ToEnum<FileType>(FileType.Unknown) : FileType.PollFile;

                // A failed metadata save throws, and earlier parts keep their saved records.
                bool saveResult = await pollFileServerInfo.TrySavePollFileInfoAsync(pollId, fileInfo, cancel);
                if (saveResult == false)
                {
                    var msg = "Unable to save file info " + fileInfo.FileId;
                    throw new Exception(msg);
                }
                files.Add(fileInfo);
            }
            return files;
        }

        /// <summary>
        /// Stores one poll file from a byte array and returns true, or throws. Lenght is
        /// overwritten with data.Length.
        /// </summary>
        public async Task<bool> SetPollFileAsync(PollFileServerInfo fileServerInfo, Guid pollId, byte[] data, CancellationToken cancel = default(CancellationToken))
        {
            if (pollFileServerInfo == null)
                throw new Exception("IPollFileServerInfo not registered");

            fileServerInfo.Lenght = data.Length;
            string folderPath = Task.Run(() => GetOrCreatePollFolderAsync(pollId, cancel)).Result;
            string filePath = Path.Combine(folderPath, fileServerInfo.FileId.ToString());

            // Metadata is saved before the bytes are written, so a failed save means no file is
            // written.
            var saveResult = await pollFileServerInfo.TrySavePollFileInfoAsync(pollId, fileServerInfo, cancel);
            if (saveResult == false)
            {
                var msg = "Unable to save file info " + fileServerInfo.FileId + " for poll " + pollId.ToString();
                throw new Exception(msg);
            }

            await FileUtils.WriteAllBytesAsync(filePath, data, 81920, cancel);
            return true;
        }

        public async Task<Tuple<PollFileServerInfo, byte[]>> GetPollFileAsync(Guid fileId, Guid pollId, CancellationToken cancel = default(CancellationToken))
        {
            if (pollFileServerInfo == null)
                throw new Exception("IPollFileServerInfo not registered");

            // Reading goes through the get-or-create helper, so a request for an unknown poll
            // still creates an empty poll folder.
            string folderPath = await GetOrCreatePollFolderAsync(pollId, cancel);
            string localFilePath = Path.Combine(folderPath, fileId.ToString());
            bool fileExisted = await Task.Run(() => File.Exists(localFilePath));
            if (fileExisted == false)
                return null;

            PollFileServerInfo existed = await pollFileServerInfo.TryGetPollFileInfoAsync(pollId, fileId, cancel);
            if (existed == null)
                return null;

            // The file is read whole into memory with an 81920-byte buffer.
            byte[] data = await FileUtils.ReadAllBytesAsync(localFilePath, 81920, cancel);
            return new Tuple<PollFileServerInfo, byte[]>(existed, data);
        }

        /// <summary>
        /// Returns false without touching metadata when the poll folder does not exist. Otherwise
        /// it deletes the folder recursively and then all of the poll's metadata.
        /// </summary>
        public async Task<bool> DeleteAllPollFilesAsync(Guid pollId, CancellationToken cancel = default(CancellationToken))
        {
            if (pollFileServerInfo == null)
                throw new Exception("IPollFileServerInfo not registered");

            bool retunValue = false;
            var folderPath = Path.Combine(storageFolderPath, pollId.ToString());
            if (Directory.Exists(folderPath))
            {
                await Task.Run(() =>
                {
                    cancel.ThrowIfCancellationRequested();
                    Directory.Delete(folderPath, true);
                    retunValue = true;
                });

                bool metaDataCleaned = await this.pollFileServerInfo.TryDeleteAllPollFileInfoAsync(pollId, cancel);
                if (metaDataCleaned)
                    retunValue = true;
            }

            return retunValue;
        }

        /// <summary>
        /// Runs synchronously and returns an already completed task. The cancellation token is not
        /// used.
        /// </summary>
        private Task<string> GetOrCreatePollFolderAsync(Guid pollId, CancellationToken cancel = default(CancellationToken))
        {
            string folderPath = Path.Combine(storageFolderPath, pollId.ToString());
            if (Directory.Exists(folderPath) == false)
                Directory.CreateDirectory(folderPath);

            return Task.FromResult(folderPath);
        }
        #endregion
    }
}
