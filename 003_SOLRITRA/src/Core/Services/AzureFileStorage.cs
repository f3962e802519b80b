/*
 * Stores and reads meeting, global chat and poll attachments as files in an Azure file share, with
 * descriptive metadata kept through the separate info services held in meetingFileServerInfo and
 * globalChatFileServerInfo. The connection string and share name are read from settings once, at
 * construction, and every operation then rebuilds the share's root directory reference through
 * GetRootDirectoryAsync. Meeting files go in a subfolder named after the meeting Guid, chat files
 * sit directly in the root, and poll files go in the folder from GetOrCreatePollFolderAsync. Every
 * stored file is named by its FileId string, which is the key later reads and deletes look up.
 */
using Microsoft.Azure;
using Microsoft.Azure.Storage;
using Microsoft.Azure.Storage.File;
using SOLRITRA.Core.Common;
using SOLRITRA.Core.Entities;
using SOLRITRA.Core.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace SOLRITRA.Core.Services
{
    public partial class AzureFileStorage : StorageBase, IMeetingFileServer, IDisposable, IGlobalChatFileServer, IPollFileServer
    {
        /// <summary>
        /// Reads both settings once inside a using block that disposes the settings service, so
        /// later setting changes don't reach this instance; an absent key leaves an empty string,
        /// and GetRootDirectoryAsync then returns null.
        /// </summary>
        public AzureFileStorage()
        {

            using (ISettingsService settings = ServiceLocator.Default.Resolve<ISettingsService>())
            {
                azureShare = settings.TryGetValue("StorageFolder", "");


                azureConnection = settings.TryGetValue("StorageConnection", "");
            }
        }

        /// <summary>
        /// Returns null when the meeting folder doesn't exist or no metadata record is found;
        /// throws when no meeting info service is set or the root can't be built, and storage
        /// errors from the download propagate, since there is no catch.
        /// </summary>
        public async Task<Tuple<MeetingFileServerInfo, byte[]>> GetMeetingFileAsync(Guid fileId, Guid meetingId, CancellationToken cancel = default(CancellationToken))
        {
            CloudFileDirectory directory = null;
            try
            {
                if (meetingFileServerInfo != null)
                {
                    var rootDir = await GetRootDirectoryAsync(cancel);
                    if (rootDir != null)
                    {
                        // GetDirectoryReference only builds a reference without contacting the
                        // service, which is why ExistsAsync is checked next.
                        directory = (CloudFileDirectory)rootDir.GetDirectoryReference(meetingId.ToString());

                        if (directory != null && await directory.ExistsAsync(cancel))
                        {
                            // Metadata is looked up before any download, so bytes stored without a
                            // matching info record are never returned.
                            MeetingFileServerInfo fileInfo = await meetingFileServerInfo.TryGetMeetingFileInfoAsync(meetingId, fileId, cancel);
                            if (fileInfo != null)
                            {
                                var file = directory.GetFileReference(fileId.ToString());
                                await file.FetchAttributesAsync(cancel);
                                // FetchAttributesAsync must run first, because a fresh reference
                                // has no Length; a 2048-byte file yields a 2048-byte buffer.
                                byte[] data = new byte[file.Properties.Length];
                                await file.DownloadToByteArrayAsync(data, 0, cancel);
                                // Overwrites the stored length with the size actually downloaded.
                                fileInfo.Lenght = data.Length;
                                return new Tuple<MeetingFileServerInfo, byte[]>(fileInfo, data);
                            }

                        }
                    }
                    else
                    {
                        throw new Exception("Cannot find root directory " + azureShare);
                    }
                }
                else
                { throw new Exception("IMeetingFileServerInfo not registered"); }
            }
            finally
            {
                directory = null;

            }
            return null;

        }

        /// <summary>
        /// Stores each extracted file under a new Id and returns the stored info objects.
        /// </summary>
        public async Task<List<MeetingFileServerInfo>> SetMeetingFilesAsync(Guid meetingId, string deviceUniqueId, HttpRequestMessage request, CancellationToken cancel = default(CancellationToken))
        {

            List<MeetingFileServerInfo> files = new List<MeetingFileServerInfo>();
            // Files are stored one after another; if one fails, the ones before it stay stored,
            // but the caller gets no list of them.
            foreach (var file in await FilesExtractor.ExtractFiles(request))
            {
                // A fresh Guid per file means two uploads with the same file name never collide in
                // the share.
                var info = new MeetingFileServerInfo(file.fileName) { DeviceUniqueId = deviceUniqueId, FileId = Guid.NewGuid(), Lenght = file.bytes.Length };
                await SetMeetingFileAsync(info, meetingId, file.bytes, cancel);
                files.Add(info);

            }
            return files;
        }

        public async Task SetMeetingFileAsync(MeetingFileServerInfo meetingFileInfo, Guid meetingId, byte[] data, CancellationToken cancel = default(CancellationToken))
        {
            // Metadata is saved before the bytes are uploaded, so when the upload throws, the
            // saved record stays behind.
            if (meetingFileServerInfo != null)
                await meetingFileServerInfo.TrySaveMeetingFileInfoAsync(meetingId, meetingFileInfo, cancel);
            var directory = await GetMeetingDirectoryAsync(meetingId, cancel);
            if (directory != null)
            {
                // The first upload of a meeting creates its folder.
                if (await directory.ExistsAsync(cancel) == false)
                    await directory.CreateAsync(cancel);

                // The share file name is the FileId string, the same key that GetMeetingFileAsync
                // and the delete methods build.
                var file = directory.GetFileReference(meetingFileInfo.FileId.ToString());

                // Uploading to an existing name replaces that file's content.
                await file.UploadFromByteArrayAsync(data, 0, data.Length, cancel);


            }
            else
            {
                throw new Exception("Cannot find directory " + meetingId.ToString(""));
            }
        }

        /// <summary>
        /// Returns false when the root or meeting folder is missing; a non-empty id list deletes
        /// just those files, while a null or empty list removes every file, its metadata and the
        /// folder itself.
        /// </summary>
        public async Task<bool> DeleteMeetingFilesAsync(Guid meetingId, IEnumerable<Guid> filesIds, CancellationToken cancel = default(CancellationToken))
        {
            var directory = (CloudFileDirectory)await GetRootDirectoryAsync();

            if (directory != null)
            {
                directory = (CloudFileDirectory)directory.GetDirectoryReference(meetingId.ToString());

                if (await directory.ExistsAsync())
                {
                    if (filesIds != null && filesIds.Any())
                    {
                        foreach (var fileId in filesIds)
                        {
                            if (meetingFileServerInfo != null)
                                await meetingFileServerInfo.TryDeleteMeetingFileInfoAsync(meetingId, new MeetingFileServerInfo { FileId = fileId });
                            var file = directory.GetFileReference(fileId.ToString());
                            // Each listed id must name an existing file, or the delete throws
                            // partway, leaving earlier ids already removed.
                            await file.DeleteAsync(cancel);
                        }


                    }
                    else
                    {
                        if (meetingFileServerInfo != null)
                            await meetingFileServerInfo.TryDeleteAllMeetingFileInfoAsync(meetingId);
                        // Deleting a share directory fails while it still holds files, so they
                        // are deleted first.
                        await DeleteAllMeetingFilesAsync(meetingId, null, cancel);
                        await directory.DeleteAsync(cancel);
                    }

                    return true;
                }
            }
            return false;


        }


        /// <summary>
        /// Deletes every file in the meeting folder except those in excludeIds, and reports true
        /// whenever the folder exists, even if nothing was deleted.
        /// </summary>
        public async Task<bool> DeleteAllMeetingFilesAsync(Guid meetingId, IEnumerable<Guid> excludeIds = null, CancellationToken cancel = default(CancellationToken))
        {
            var directory = (CloudFileDirectory)await GetRootDirectoryAsync();

            if (directory != null)
            {
                directory = (CloudFileDirectory)directory.GetDirectoryReference(meetingId.ToString());

                if (await directory.ExistsAsync())
                {
                    // A null continuation token starts the listing at the folder's first entry.
                    var files = await directory.ListFilesAndDirectoriesSegmentedAsync(null);
                    if (files != null)
                    {
                        foreach (var fileObj in files.Results)
                        {
                            // Subdirectories fail the cast to CloudFile and are left untouched.
                            var file = fileObj as Microsoft.Azure.Storage.File.CloudFile;

                            // Each file name is parsed as a Guid, so every file here must be named
                            // by one. With excludeIds {A} and files A and B, only B's metadata and
                            // file are deleted.
                            if (file != null && (excludeIds == null || excludeIds.All(x => x != Guid.Parse(file.Name))))
                            {
                                if (meetingFileServerInfo != null)
                                    await meetingFileServerInfo.TryDeleteMeetingFileInfoAsync(meetingId, new MeetingFileServerInfo { FileId = Guid.Parse(file.Name) });
                                await file.DeleteAsync(cancel);
                            }
                        }
                    }
                    return true;
                }
            }
            return false;

        }

        /// <summary>
        /// Any failure, including the two exceptions thrown below, is caught and turned into null,
        /// so callers can't tell a missing file from a missing service or root.
        /// </summary>
        public async Task<Tuple<ChatFileServerInfo, byte[]>> GetGlobalChatFileAsync(Guid fileId, CancellationToken cancel = default(CancellationToken))
        {
            CloudFileDirectory directory = null;
            try
            {
                var rootDir = await GetRootDirectoryAsync(cancel);
                if (rootDir != null)
                {
                    // Chat files are looked up directly in the share root by id, with no
                    // per-destination folder.
                    var file = rootDir.GetFileReference(fileId.ToString());
                    // The bytes are downloaded before the metadata lookup, so a file without an
                    // info record is still fully transferred and then dropped.
                    await file.FetchAttributesAsync(cancel);
                    byte[] data = new byte[file.Properties.Length];
                    await file.DownloadToByteArrayAsync(data, 0, cancel);
                    ChatFileServerInfo fileInfo = null;
                    if (globalChatFileServerInfo != null)
                    {
                        fileInfo = await globalChatFileServerInfo.TryGetGlobalChatFileInfoAsync(fileId, cancel);
                        if (fileInfo != null)
                        {
                            fileInfo.Lenght = data.Length;
                            return new Tuple<ChatFileServerInfo, byte[]>(fileInfo, data);
                        }

                    }
                    else
                    { throw new Exception("IGlobalChatFileServerInfo not registered"); }

                }
                else
                {
                    throw new Exception("Cannot find root directory " + azureShare);
                }
            }
            catch (Exception e)
            {

            }
            finally
            {
                directory = null;

            }
            return null;

        }

        /// <summary>
        /// As with meetings, each file is stored under a new Id and the stored infos are returned.
        /// </summary>
        public async Task<List<ChatFileServerInfo>> SetGlobalChatFilesAsync(string userId, string destinationId, bool isGroup, HttpRequestMessage request, CancellationToken cancel = default(CancellationToken))
        {

            List<ChatFileServerInfo> files = new List<ChatFileServerInfo>();
            foreach (var file in await FilesExtractor.ExtractFiles(request))
            {
                var info = new ChatFileServerInfo(file.fileName) { UserId = userId, FileId = Guid.NewGuid(), Lenght = file.bytes.Length };
                await SetGlobalChatFileAsync(info, destinationId, isGroup, file.bytes, cancel);
                files.Add(info);

            }
            return files;
        }

        public async Task SetGlobalChatFileAsync(ChatFileServerInfo chatFileInfo, string destinationId, bool isGroup, byte[] data, CancellationToken cancel = default(CancellationToken))
        {
            // Sets the destination and group flag on the caller's own object before its metadata
            // is saved.
            chatFileInfo.DestinationId = destinationId; chatFileInfo.IsGroup = isGroup;
            if (globalChatFileServerInfo != null)
                await globalChatFileServerInfo.TrySaveGlobalChatFileInfoAsync(chatFileInfo, cancel);
            // All chat files land in the root under their FileId, whatever the destination.
            var directory = await GetRootDirectoryAsync(cancel);
            if (directory != null)
            {
                var file = directory.GetFileReference(chatFileInfo.FileId.ToString());

                await file.UploadFromByteArrayAsync(data, 0, data.Length, cancel);


            }
            else
            {
                throw new Exception("Cannot find directory " + destinationId);
            }
        }


        /// <summary>
        /// A new Id and the length are set before storing. Metadata for polls is not written
        /// anywhere in this class; only the bytes are uploaded.
        /// </summary>
        public async Task<List<PollFileServerInfo>> SetPollFilesAsync(Guid pollId, HttpRequestMessage request, CancellationToken cancel = default(CancellationToken))
        {

            List<PollFileServerInfo> files = new List<PollFileServerInfo>();
            foreach (var file in await FilesExtractor.ExtractFiles(request))
            {
                // No device or user is attached, unlike meeting and chat files; only a new Id and
                // the length are set.
                PollFileServerInfo fileServerInfo = new PollFileServerInfo(file.fileName)
                {
                    FileId = Guid.NewGuid(),
                    Lenght = file.bytes.Length
                };
                await SetPollFileAsync(fileServerInfo, pollId, file.bytes, cancel);
                files.Add(fileServerInfo);

            }
            return files;
        }

        /// <summary>
        /// Always returns true; failures reach the caller as exceptions. The token is not passed to
        /// the folder lookup or the upload.
        /// </summary>
        public async Task<bool> SetPollFileAsync(PollFileServerInfo fileServerInfo, Guid pollId, byte[] data, CancellationToken cancel = default(CancellationToken))
        {
            var pollFolder = await GetOrCreatePollFolderAsync(pollId);
            var file = pollFolder.GetFileReference(fileServerInfo.FileId.ToString());
            await file.UploadFromByteArrayAsync(data, 0, data.Length);
            return true;
        }

        /// <summary>
        /// Returns null on any failure. The returned info carries only the length and the share
        /// file name, which is the file id string rather than the original upload name.
        /// </summary>
        public async Task<Tuple<PollFileServerInfo, byte[]>> GetPollFileAsync(Guid fileId, Guid pollId, CancellationToken cancel = default(CancellationToken))
        {

            try
            {
                // Reading through GetOrCreatePollFolderAsync means even a read can leave a folder
                // behind for an unknown poll id.
                var pollFolder = await GetOrCreatePollFolderAsync(pollId);
                var file = pollFolder.GetFileReference(fileId.ToString());
                await file.FetchAttributesAsync(cancel);
                byte[] data = new byte[file.Properties.Length];
                await file.DownloadToByteArrayAsync(data, 0, cancel);
                return new Tuple<PollFileServerInfo, byte[]>(new PollFileServerInfo { Lenght = data.Length, Name = file.Name }, data);
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Always reports true. The folder's files are deleted first, since a share directory
        /// that still holds files can't be deleted.
        /// </summary>
        public async Task<bool> DeleteAllPollFilesAsync(Guid pollId, CancellationToken cancel = default(CancellationToken))
        {


            var pollFolder = await GetOrCreatePollFolderAsync(pollId, cancel);
            // OfType keeps only files, since the listing also yields subdirectories.
            foreach (var file in pollFolder.ListFilesAndDirectories().OfType<CloudFile>())
                await file.DeleteAsync(cancel);
            // The folder is deleted only after its files are removed; a remaining subdirectory
            // would make this call throw.
            await pollFolder.DeleteAsync(cancel);
            return true;
        }

        /// <summary>
        /// Nothing is held between calls, since every share reference is rebuilt per operation, so
        /// there is nothing to release.
        /// </summary>
        public void Dispose()
        {

        }



        /// <summary>
        /// Builds account, client, share and root references on each call without contacting the
        /// service and without awaiting anything; a connection string that fails to parse is
        /// swallowed and yields null. Whether the share exists is not checked here.
        /// </summary>
        private async Task<CloudFileDirectory> GetRootDirectoryAsync(CancellationToken cancel = default(CancellationToken))
        {


            CloudFileDirectory directory = null;
            try
            {
                var storageAccount = CloudStorageAccount.Parse(azureConnection);
                var cloudFileClient = storageAccount.CreateCloudFileClient();
                var share = cloudFileClient.GetShareReference(azureShare);


                if (share != null)
                {
                    // The root reference is what every operation uses; chat files are addressed in
                    // it directly and meeting or poll folders below it.
                    directory = share.GetRootDirectoryReference();
                }
            }
            catch (Exception e)
            {

            }

            return directory;
        }

        /// <summary>
        /// Returns only a reference to the meeting's folder, which may not exist yet;
        /// SetMeetingFileAsync creates it on first upload. Null means the root couldn't be built.
        /// </summary>
        private async Task<CloudFileDirectory> GetMeetingDirectoryAsync(Guid meetingId, CancellationToken cancel = default(CancellationToken))
        {
            var directory = await GetRootDirectoryAsync(cancel);
            if (directory != null)
            {
                return directory.GetDirectoryReference(meetingId.ToString());
            }
            else { return null; }

        }
        /// <summary>
        /// Connection string from the StorageConnection setting, parsed anew by every
        /// GetRootDirectoryAsync call.
        /// </summary>
        private string azureConnection;
    }

}
