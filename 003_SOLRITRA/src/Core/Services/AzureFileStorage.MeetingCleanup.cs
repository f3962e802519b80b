/*
 * Deletes a meeting's files from its Azure file share directory, then asks the meeting file info
 * store to remove the matching records. Files are kept when the part of their name before the
 * first dot matches an excluded id. The directory itself is removed only when there are no
 * exclusions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Microsoft.Azure.Storage;
using Microsoft.Azure.Storage.File;
using SOLRITRA.Core.Common;
using SOLRITRA.Core.Entities;

namespace SOLRITRA.Core.Services
{
    public partial class AzureFileStorage : StorageBase, IMeetingFileServer, IDisposable, IGlobalChatFileServer, IPollFileServer
    {
        #region Implementation of IMeetingFileServer

        public async Task<bool> TryDeleteAllMeetingFileAsync(Guid meetingId, IEnumerable<Guid> excludeIds, CancellationToken cancel)
        {
            if (meetingFileServerInfo == null)
                throw new Exception("IMeetingFileServerInfo not registered");

            var directory = await GetMeetingDirectoryAsync(meetingId, cancel);
            if (directory == null)
                return false;

            var deleted = false;

            // A missing directory returns false before the info store is called, so its records
            // stay untouched.
            if (!await directory.ExistsAsync(cancel))
                return deleted;

            foreach (var fileOrDircctory in directory.ListFilesAndDirectories())
            {
                cancel.ThrowIfCancellationRequested();

                if (fileOrDircctory.GetType() == typeof(CloudFile))
                {
                    // For "abc.pdf" the id comes from "abc".
                    var id = (fileOrDircctory as CloudFile).Name.Split('.')[0].ToGuid();
                    if (excludeIds?.Contains(id) == true)
                        continue;

                    await (fileOrDircctory as CloudFile).DeleteAsync(cancel);
                    deleted = true;
                }
            }

            // A null or empty exclusion list means every file was removed.
            if (excludeIds?.Any() != true)
            {
                await directory.DeleteAsync(cancel);
                deleted = true;
            }

            // This runs even when no file was deleted, and its success alone makes the result
            // true.
            if (await meetingFileServerInfo.TryDeleteAllMeetingFileInfoAsync(meetingId, excludeIds, cancel))
                deleted = true;

            return deleted;
        }

        Task<bool> IMeetingFileServer.DeleteAllMeetingFilesAsync(Guid meetingId, IEnumerable<Guid> excludeIds, CancellationToken cancel) => TryDeleteAllMeetingFileAsync(meetingId, excludeIds, cancel);

        #endregion
    }
}
