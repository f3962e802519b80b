/*
 * Manages directories directly under the root of the Azure file share: one per poll or meeting,
 * named by its Guid, plus one shared global directory. Every lookup starts from
 * GetRootDirectoryAsync in the base class, which resolves the share named by azureShare. The
 * get-or-create methods create a missing directory and then check again that it exists. Poll
 * cleanup deletes the top-level files, then the directory, then the poll file records through
 * pollFileServerInfo, which must be set before ClearPollFolderAsync is called. Template uploads go
 * to the base class with this instance's share name.
 */
using Microsoft.Azure.Storage;
using Microsoft.Azure.Storage.File;
using SOLRITRA.Core.Common;
using SOLRITRA.Core.Entities;
using System;
using System.Security.AccessControl;
using System.Threading;
using System.Threading.Tasks;

namespace SOLRITRA.Core.Services
{
    public partial class AzureFileStorage : StorageBase, IMeetingFileServer, IDisposable, IGlobalChatFileServer, IPollFileServer
    {
        /// <summary>
        /// Returns true when at least one file was deleted or the poll file records were removed;
        /// deleting the directory itself does not count toward the result. Only CloudFile items are
        /// deleted, and subdirectory entries in the listing are passed over.
        /// </summary>
        public async Task<bool> ClearPollFolderAsync(Guid pollId, CancellationToken cancel)
        {
            if (pollFileServerInfo == null) throw new Exception("IPollFileServerInfo not registered");

            // The folder is created if it is missing, so a poll that never had files gets an empty
            // directory, which the delete below removes again.
            var pollFolder = await GetOrCreatePollFolderAsync(pollId, cancel);

            if (pollFolder == null) return false;

            var result = false;

            if (await pollFolder.ExistsAsync(cancel) == false) return result;

            foreach (var item in pollFolder.ListFilesAndDirectories())
            {
                // Checked for each item, so a cancel in the middle of the loop can leave some
                // files deleted while the folder and the records remain.
                cancel.ThrowIfCancellationRequested();

                if (item.GetType() == typeof(CloudFile))
                {
                    var file = item as CloudFile;
                    if (file != null)
                    {
                        await file.DeleteAsync(cancel);
                        result = true;
                    }
                }
            }

            await pollFolder.DeleteAsync(cancel);

            // delete poll file info
            if (await pollFileServerInfo.TryDeleteAllPollFileInfoAsync(pollId, cancel))
            {
                result = true;
            }

            return result;
        }

        /// <summary>
        /// The interface member maps onto ClearPollFolderAsync, so both follow the same result
        /// rules.
        /// </summary>
        Task<bool> IPollFileServer.DeleteAllPollFilesAsync(Guid pollId, CancellationToken cancel) => ClearPollFolderAsync(pollId, cancel);

        /// <summary>
        /// Unlike ClearPollFolderAsync, this looks up the folder without creating it and stops at
        /// the first file that matches.
        /// </summary>
        public async Task<bool> DeletePollFileAsync(PollFileInfo info, CancellationToken cancel)
        {
            var pollFolder = await GetPollFolderAsync(info.PollId, cancel);

            var fileList = pollFolder.ListFilesAndDirectories().GetEnumerator();

            while (fileList.MoveNext())
            {
                cancel.ThrowIfCancellationRequested();
                
                var item = fileList.Current;

                if (item.GetType() == typeof(CloudFile))
                {
                    var file = item as CloudFile;
                    if (file != null)
                    {
                        // Stored names are the file id plus an extension: for "<id>.pdf", the part
                        // before the first dot goes to ToGuid and is compared with info.FileId.
                        var fileName = file.Name.Split('.')[0];
                        var fileFormatGuid = fileName.ToGuid();

                        if (fileFormatGuid == info.FileId)
                        {
                            await file.DeleteAsync(cancel);
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Returns null instead of creating the directory when the poll has no folder yet, while a
        /// missing root directory throws.
        /// </summary>
        private async Task<CloudFileDirectory> GetPollFolderAsync(Guid pollId, CancellationToken cancel)
        {
            var pollRootDirectory = await GetRootDirectoryAsync(cancel);

            if (pollRootDirectory == null) throw new Exception($"Cannot find root directory {azureShare}");

            var pollFolder = pollRootDirectory.GetDirectoryReference(pollId.ToString()) as CloudFileDirectory;

            if (await pollFolder.ExistsAsync(cancel) == false) return null;

            return pollFolder;
        }

        /// <summary>
        /// Creates the share's root directory when it is absent, whereas GetRootDirectoryAsync
        /// returns null in that case.
        /// </summary>
        private async Task<CloudFileDirectory> ForceGetRootDirectoryAsync(CancellationToken cancel)
        {
            var rootShare = await GetRootShareAsync(cancel);

            var rootFolder = rootShare.GetRootDirectoryReference();

            if (await rootFolder.ExistsAsync(cancel) == false)
            {
                await rootFolder.CreateAsync(cancel);
            }

            return rootFolder;
        }

        public async Task<CloudFileDirectory> GetOrCreatePollFolderAsync(Guid pollId, CancellationToken cancel = default)
        {
            var rootDirectory = await GetRootDirectoryAsync(cancel);
            if (rootDirectory == null) throw new Exception($"Cannot find root directory {azureShare}");
            var targetDirectory = rootDirectory.GetDirectoryReference(pollId.ToString());

            if (await targetDirectory.ExistsAsync(cancel) == false)
            {
                await targetDirectory.CreateAsync(cancel);
            }

            // Checked again after creation, so a create that did not take effect raises an
            // exception instead of returning a reference to a missing directory.
            if (await targetDirectory.ExistsAsync(cancel) == false)
                throw new Exception($"Cannot create {targetDirectory} directory ");

            return targetDirectory;
        }
        public async Task<CloudFileDirectory> GetMeetingFolderAsync(Guid meetingId, CancellationToken cancel)
        {
            //1. create and get robot folder
            var rootDirectory = await GetRootDirectoryAsync(cancel);

            if (rootDirectory == null) throw new Exception($"Cannot find root directory {azureShare}");
            var targetDirectory = rootDirectory.GetDirectoryReference(meetingId.ToString());

            if (await targetDirectory.ExistsAsync(cancel) == false)
            {
                await targetDirectory.CreateAsync(cancel);
            }

            if (await targetDirectory.ExistsAsync(cancel) == false)
                throw new Exception($"Cannot create {targetDirectory} directory ");

            return targetDirectory;
        }

        public async Task<CloudFileDirectory> GetGlobalFolderAsync(CancellationToken cancel)
        {
            var rootDirectory = await GetRootDirectoryAsync(cancel);

            if (rootDirectory == null) throw new Exception($"Cannot find root directory {azureShare}");

            // Fixed name made of the Global_ prefix and Guid.Empty, so every call resolves the
            // same directory, and its name cannot equal a bare poll or meeting Guid.
            var directoryName = $"Global_{Guid.Empty}";

            var targetDirectory = rootDirectory.GetDirectoryReference(directoryName);

            if (await targetDirectory.ExistsAsync(cancel) == false)
            {
                await targetDirectory.CreateAsync(cancel);
            }

            if (await targetDirectory.ExistsAsync(cancel) == false)
                throw new Exception($"Cannot create {targetDirectory} directory ");

            return targetDirectory;
        }

        public async Task<Tuple<string, string>> UploadTemplateAsync(string documentFullPath, CancellationToken cancel)
        {
            // Uses this instance's azureShare; the base method returns null when that share or its
            // root directory is missing.
            var result = await UploadTemplateAsync(documentFullPath, azureShare, cancel);

            return result;
        }
    }
}
