/*
 * Stores meeting files on local disk, with one folder per meeting under a configured storage root.
 * Each file is saved under its id, and its MeetingFileInfo is written beside it as UTF-8 JSON with
 * the extra extension ".mpinfo". Uploads arrive either as a single byte array or as multipart HTTP
 * content, and both paths ask the subscription manager for meeting and per-user quotas before
 * keeping a file. Reads return metadata and bytes together, while deletes remove listed ids or
 * clear a meeting folder, optionally keeping some ids. The storage root is resolved once at
 * construction and shared by every method.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using SOLRITRA.Core;
using SOLRITRA.Core.Common;
using SOLRITRA.Core.Entities;
using SOLRITRA.Core.Providers;

namespace SOLRITRA.LocalServer.Services
{
    /// <summary>
    /// Implements IFileServer over the file system; an instance holds only the resolved root path.
    /// </summary>
    public class FileServerFolder : IFileServer, IDisposable
    {
        /// <summary>
        /// Root under which each meeting gets a subfolder named by its Guid; set only in the
        /// constructor.
        /// </summary>
        private string storageFolderPath;

        public FileServerFolder()
        {
            using (var settingsService = ServiceLocator.Default.Resolve<ISettingsService>())
            {
                // Falls back to a default containing a {Temp} token when the StorageFolder setting
                // is absent; the settings service is disposed right after this read.
                var path = settingsService.TryGetValue(@"StorageFolder", @"{Temp}\SolritraServer\");
                this.storageFolderPath = FileUtils.GetAbsolutePath(path);
            }
        }

        public async Task<Tuple<MeetingFileInfo, byte[]>> GetFileAsync(Guid fileId, Guid meetingId, CancellationToken cancel = default(CancellationToken))
        {
            var path = Path.Combine(this.storageFolderPath, meetingId.ToString());
            var filePath = Path.Combine(path, fileId.ToString());

            // Only the data file's presence is tested; a missing file yields null rather than an
            // exception, so callers must check for null.
            if (!File.Exists(filePath))
            {
                return null;
            }

            // Metadata is read first from the sibling .mpinfo file and deserialized from UTF-8
            // JSON, then the content bytes are loaded.
            var meetingFileInfoData = await FileUtils.ReadAllBytesAsync(filePath + ".mpinfo", cancel: cancel);
            var meetingFileInfoJson = System.Text.Encoding.UTF8.GetString(meetingFileInfoData);
            var meetingFileInfo = JsonConvert.DeserializeObject<MeetingFileInfo>(meetingFileInfoJson);
            var bytes = await FileUtils.ReadAllBytesAsync(filePath, cancel: cancel);
            return new Tuple<MeetingFileInfo, byte[]>(meetingFileInfo, bytes);
        }

        public async Task SetFileAsync(MeetingFileInfo meetingFileInfo, Guid meetingId, byte[] data, CancellationToken cancel = default(CancellationToken))
        {
            // Lenght is overwritten from the actual byte count, so both the quota check and the
            // stored metadata use the real size rather than the caller's value.
            meetingFileInfo.Lenght = data.Length;
            // Runs before anything touches disk, so an over-quota upload throws and writes no
            // files.
            await this.CheckIsInQuotaAsync(meetingId, meetingFileInfo.UserUniqueId, meetingFileInfo.Lenght, cancel);

            var path = Path.Combine(this.storageFolderPath, meetingId.ToString());

            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }

            path = Path.Combine(path, meetingFileInfo.FileId.ToString());

            var meetingFileInfoJson = JsonConvert.SerializeObject(meetingFileInfo);

            // The metadata is written before the data, and GetFileAsync tests only for the data
            // file.
            await FileUtils.WriteAllBytesAsync(path + ".mpinfo", System.Text.Encoding.UTF8.GetBytes(meetingFileInfoJson), cancel: cancel);
            await FileUtils.WriteAllBytesAsync(path, data, cancel: cancel);
        }

        public async Task<List<MeetingFileInfo>> SetFilesAsync(Guid meetingId, string userUniqueId, HttpContent multipartContent, CancellationToken cancel = default(CancellationToken))
        {
            // Non-multipart content is rejected with a plain Exception before any folder is
            // created.
            if (!multipartContent.IsMimeMultipartContent())
            {
                throw new Exception(@"Unsupported media type");
            }

            var meetingFolder = Path.Combine(this.storageFolderPath, meetingId.ToString());

            if (!Directory.Exists(meetingFolder))
            {
                Directory.CreateDirectory(meetingFolder);
            }

            // Parts are read into the meeting folder through this provider; each entry's
            // LocalFileName is then treated as a file already on disk.
            var streamProvider = new CustomMultipartFormDataStreamProvider(meetingFolder);
            var result = new List<MeetingFileInfo>();
            
            await multipartContent.ReadAsMultipartAsync(streamProvider);

            foreach (MultipartFileData entry in streamProvider.FileData)
            {
                var fileInfo = new FileInfo(entry.LocalFileName);

                // FileId comes from the stored file's name without extension, so the provider's
                // local naming decides the id; quotes around the Content-Disposition file name are
                // stripped.
                var meetingInfo = new MeetingFileInfo()
                {
                    Name = entry.Headers.ContentDisposition.FileName.Replace("\"", string.Empty),
                    FileId = Path.GetFileNameWithoutExtension(entry.LocalFileName).ToGuid(),
                    UserUniqueId = userUniqueId,
                    Lenght = fileInfo.Length.ToInteger()
                };

                // Quota is checked per file against its size on disk; on failure only the current
                // file is deleted before rethrowing, so files accepted earlier in the loop stay
                // with their .mpinfo but are not returned.
                try
                {
                    await this.CheckIsInQuotaAsync(meetingId, meetingInfo.UserUniqueId, meetingInfo.Lenght, cancel);
                }
                catch
                {
                    if (fileInfo.Exists)
                    {
                        fileInfo.Delete();
                    }

                    throw;
                }

                result.Add(meetingInfo);

                var meetingInfoJson = JsonConvert.SerializeObject(meetingInfo);

                // Metadata is written synchronously, after the entry has been added to the result.
                FileUtils.WriteAllBytes(entry.LocalFileName + ".mpinfo", System.Text.Encoding.UTF8.GetBytes(meetingInfoJson));
            }

            return result;
        }

        public async Task<bool> DeleteFilesAsync(Guid meetingId, Guid[] filesIds, CancellationToken cancel = default(CancellationToken))
        {
            // Becomes true if any data or metadata file for any listed id is deleted.
            var result = false;
            var dir = Path.Combine(this.storageFolderPath, meetingId.ToString());

            for (var i = 0; i < filesIds.Length; i++)
            {
                var fileId = filesIds[i];

                // Cancellation between ids returns false even when earlier ids were already
                // deleted.
                if (cancel.IsCancellationRequested)
                {
                    return false;
                }

                var localFilePath = Path.Combine(dir, fileId.ToString());
                var localFileInfoPath = localFilePath + @".mpinfo";

                // The lambda's return value is discarded; only the captured result flag reaches
                // the caller.
                await Task.Run(() =>
                {
                    if (cancel.IsCancellationRequested)
                    {
                        return false;
                    }

                    if (File.Exists(localFilePath))
                    {
                        File.Delete(localFilePath);
                        result = true;
                    }

                    if (File.Exists(localFileInfoPath))
                    {
                        File.Delete(localFileInfoPath);
                        result = true;
                    }

                    return result;
                });
            }

            return result;
        }

        public async Task<bool> DeleteAllFilesAsync(Guid meetingId, List<Guid> excludeIds = null, CancellationToken cancel = default(CancellationToken))
        {
            var folderPath = Path.Combine(this.storageFolderPath, meetingId.ToString());

            if (!Directory.Exists(folderPath))
            {
                return false;
            }
            
            // With exclusions, files are removed one at a time; otherwise the whole meeting folder
            // is deleted recursively.
            if (excludeIds != null && excludeIds.Count != 0)
            {
                await Task.Run(() =>
                {
                    if (cancel.IsCancellationRequested) return;

                    var files = Directory.GetFiles(folderPath);

                    for (int i = 0; i < files.Length; i++)
                    {
                        var file = files[i];

                        if (cancel.IsCancellationRequested) return;

                        // Stripping the extension maps both the data file and its .mpinfo to the
                        // same Guid, so an excluded id keeps its data and its metadata together.
                        var fileId = Path.GetFileNameWithoutExtension(file).ToGuid();
                        if (excludeIds.Contains(fileId))
                        {
                            continue;
                        }

                        if (File.Exists(file))
                        {
                            File.Delete(file);
                        }
                        
                    }
                });
            }
            else
            {
                await Task.Run(() =>
                {
                    if (cancel.IsCancellationRequested) return;
                    Directory.Delete(folderPath, true);
                });
            }

            // Returns true whenever the folder existed, including when cancellation ended the work
            // early.
            return true;
        }

        /// <summary>
        /// Throws CodedException "600" when the meeting-wide quota is too small and "601" when the
        /// user's quota is too small; otherwise returns normally.
        /// </summary>
        public async Task CheckIsInQuotaAsync(Guid meetingId, string userUniqueId, int length, CancellationToken cancel = default(CancellationToken))
        {
            // Converts bytes to megabytes as a double, e.g. 3145728 bytes gives 3.0.
            var length_mb = (double)length / 1024 / 1024;
            int availableStorageInMb;
            int availableTotalStorageInMb;

            using (var subscriptionsManager = ServiceLocator.Default.Resolve<ISubscriptionManager>())
            {
                availableStorageInMb = await subscriptionsManager.GetCurrentAvailableQuotaAsync(meetingId, cancel);

                availableTotalStorageInMb = await subscriptionsManager.GetCurrentAvailableUserQuotaAsync(meetingId, userUniqueId, cancel);
            }

            // The meeting check also fails on equality: with 3 MB available and a 3.0 MB file, 3 -
            // 3 = 0 throws 600, whereas the user check below passes on equality.
            if (availableStorageInMb - length_mb <= 0)
            {
                throw new CodedException(@"600", @"Storage quota exceeded (" + availableStorageInMb + " Mb available for all meetings)");
            }

            if (availableTotalStorageInMb - length_mb >= 0)
            {
                return;
            }

            throw new CodedException(@"601", @"Storage quota exceeded (" + availableTotalStorageInMb + " Mb available for your user)");
        }

        /// <summary>
        /// Holds no resources; the method exists only to satisfy IDisposable.
        /// </summary>
        public void Dispose()
        {

        }
    }
}
