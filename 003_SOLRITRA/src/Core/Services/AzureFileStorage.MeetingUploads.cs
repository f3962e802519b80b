/*
 * Stores the files of a multipart upload in an Azure file share directory named after the meeting.
 * The directory is created under the share root if it is missing. Each part that carries a file
 * name is read into memory, checked against the meeting quota and recorded through the registered
 * meeting file info store, then uploaded under a fresh GUID. The interface's upload method
 * forwards here, and the caller gets the info of each stored file.
 */
using Microsoft.Azure.Storage;
using Microsoft.Azure.Storage.File;
using SOLRITRA.Core.Common;
using SOLRITRA.Core.Entities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;

namespace SOLRITRA.Core.Services
{
    public partial class AzureFileStorage : StorageBase, IMeetingFileServer, IDisposable, IGlobalChatFileServer, IPollFileServer
    {
        public async System.Threading.Tasks.Task<List<MeetingFileServerInfo>> FileContainerAsync(HttpRequestMessage request, System.Guid meetingId, string deviceUniqueId, CancellationToken cancel)
        {
            // The info store must be present before any work, since each file's metadata is saved
            // through it before upload.
            if (this.meetingFileServerInfo == null)
                throw new Exception("IMeetingFileServerInfo not registered");

            var content = request?.Content;

            if (content == null || !content.IsMimeMultipartContent())
                throw new Exception("Unsupported media type");

            var rootDirectory = await GetRootDirectoryAsync(cancel);
            if (rootDirectory == null)
                throw new Exception("Cannot find root directory " + this.azureShare);

            var directory = rootDirectory.GetDirectoryReference(meetingId.ToString());

            bool result = await directory.ExistsAsync(cancel);
            if (!result)
            {
                await directory.CreateAsync(cancel);
            }

            // Existence is checked again after creation so that a failed create throws here rather
            // than at upload.
            result = await directory.ExistsAsync(cancel);
            if (!result)
            {
                throw new Exception("Cannot create directory");
            }

            MultipartMemoryStreamProvider provider = new MultipartMemoryStreamProvider();

            var files = new List<MeetingFileServerInfo>();

            await content.ReadAsMultipartAsync(provider, cancel);

            foreach (var item in provider.Contents)
            {
                cancel.ThrowIfCancellationRequested();

                // Parts without a file name, such as plain form fields, are skipped and left out
                // of the result.
                if (string.IsNullOrEmpty(item.Headers.ContentDisposition.FileName))
                    continue;

                var fileId = System.Guid.NewGuid();

                byte[] bytes = await item.ReadAsByteArrayAsync();

                cancel.ThrowIfCancellationRequested();

                // CustomData and FileType come from the request headers, not the part headers, so
                // every file in one request shares them. Quotes are stripped from the
                // Content-Disposition file name.
                var info = new MeetingFileServerInfo
                {
                    Name = item.Headers.ContentDisposition.FileName.Replace("\"", string.Empty),
                    FileId = fileId,
                    DeviceUniqueId = deviceUniqueId,
                    Lenght = bytes.Length,
                    CustomData = request.Headers.Contains("CustomData") ? request.Headers.GetValues("CustomData")?.FirstOrDefault() : null,
                    FileType = Converter.ToEnum<FileType>(request.Headers.Contains("FileType") ? request.Headers.GetValues("FileType")?.FirstOrDefault() : null, FileType.Unknown),
                };

                // The quota check runs per file, before metadata or bytes are written. Files
                // stored earlier in the same request remain if a later one fails.
                await CheckIsInMeetingQuotaAsync(meetingId, info.DeviceUniqueId, info.Lenght, cancel);

                var b = await this.meetingFileServerInfo.TrySaveMeetingFileInfoAsync(meetingId, info, cancel);

                if (!b)
                    throw new Exception("Unable to save file info " + info.FileId.ToString() + " for meeting " + meetingId.ToString());

                // The stored name is the generated id, not the client's file name, so duplicate
                // names do not collide.
                var cloudFile = directory.GetFileReference(Converter.ToString(fileId, null));

                await cloudFile.UploadFromByteArrayAsync(bytes, 0, bytes.Length, cancel);

                files.Add(info);
            }

            return files;
        }

        /// <summary>
        /// The interface's upload of a multipart request is this fuller version.
        /// </summary>
        System.Threading.Tasks.Task<List<MeetingFileServerInfo>> IMeetingFileServer.SetMeetingFilesAsync(System.Guid meetingId, string deviceUniqueId, HttpRequestMessage request, CancellationToken cancel) => FileContainerAsync(request, meetingId, deviceUniqueId, cancel);
    }
}
