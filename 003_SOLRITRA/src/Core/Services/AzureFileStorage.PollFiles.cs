/*
 * Stores and reads poll attachments in an Azure file share, keeping a metadata record alongside
 * each file's content. Saving writes the record through pollFileServerInfo first and only then
 * uploads the bytes into the poll's folder. Reading looks up the record and returns null when it
 * is absent, before touching the share. Both paths find the per-poll directory with
 * GetOrCreatePollFolderAsync, and the IPollFileServer members forward to these methods.
 */
using Microsoft.Azure.Storage;
using Microsoft.Azure.Storage.File;
using SOLRITRA.Core.Common;
using SOLRITRA.Core.Entities;
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
namespace SOLRITRA.Core.Services
{
    public partial class AzureFileStorage : StorageBase, IMeetingFileServer, IDisposable, IGlobalChatFileServer, IPollFileServer
    {
        public async Task<bool> PollFileSave(Guid pollId, PollFileServerInfo fileServerInfo, byte[] data, CancellationToken cancel)
        {
            bool result = await pollFileServerInfo.TrySavePollFileInfoAsync(pollId, fileServerInfo, cancel);
            // A failed metadata save throws instead of returning false, so no bytes are uploaded
            // for a file that has no record.
            if (!result)
            {
                throw new Exception($"Unable to save file info {fileServerInfo.FileId} for poll {pollId}");
            }
            CloudFileDirectory directory = await GetOrCreatePollFolderAsync(pollId, cancel);
            CloudFile file = directory.GetFileReference(Converter.ToString(fileServerInfo.FileId.ToString(), null));
            await file.UploadFromByteArrayAsync(data, 0, data.Length, cancel);
            return true;
        }
        public async Task<Tuple<PollFileServerInfo, byte[]>> PollFileGet(Guid pollId, Guid fileId, CancellationToken cancel)
        {
            PollFileServerInfo info = await pollFileServerInfo.TryGetPollFileInfoAsync(pollId, fileId, cancel);
            if (info == null)
                return null;
            CloudFileDirectory directory = await GetOrCreatePollFolderAsync(pollId, cancel);
            CloudFile file = directory.GetFileReference(fileId.ToString());
            // The attributes must be fetched first so that Properties.Length is filled in and can
            // size the download buffer.
            await file.FetchAttributesAsync(cancel);
            byte[] array = new byte[file.Properties.Length];
            await file.DownloadToByteArrayAsync(array, 0, cancel);
            // The length given to the caller is the downloaded byte count, which overwrites
            // whatever the stored record held.
            info.Lenght = array.Length;
            return new Tuple<PollFileServerInfo, byte[]>(info, array);
        }

        /// <summary>
        /// The interface's store and read of a poll file are the fuller versions above.
        /// </summary>
        Task<bool> IPollFileServer.SetPollFileAsync(PollFileServerInfo fileServerInfo, Guid pollId, byte[] data, CancellationToken cancel) => PollFileSave(pollId, fileServerInfo, data, cancel);
        Task<Tuple<PollFileServerInfo, byte[]>> IPollFileServer.GetPollFileAsync(Guid fileId, Guid pollId, CancellationToken cancel) => PollFileGet(pollId, fileId, cancel);
    }
}
