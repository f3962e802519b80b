/*
 * Stores the files from a multipart HTTP request for a global chat message in an Azure file share,
 * under a "GlobalChatFiles" directory. Each file part is read into memory and described by a
 * ChatFileServerInfo record. The sender's quota is checked, the record is saved through the
 * registered info store, and only then are the bytes uploaded, named by a new GUID. The explicit
 * interface method forwards to the public method with its arguments reordered.
 */
using Microsoft.Azure.Storage.File;
using Microsoft.Azure.Storage;
using SOLRITRA.Core.Common;
using SOLRITRA.Core.Entities;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace SOLRITRA.Core.Services
{
    public partial class AzureFileStorage : StorageBase, IMeetingFileServer, IDisposable, IGlobalChatFileServer, IPollFileServer
    {
        public async Task<List<ChatFileServerInfo>> SaveGlobalChatFile(HttpRequestMessage request, CancellationToken cancel, string userId
           , string destinationId
       , bool isGroup)
        {
            // Records must be saved through this store before any bytes are written, so uploads
            // fail early without it.
            if (globalChatFileServerInfo == null)
            {
                throw new Exception("IGlobalChatFileServerInfo not registered");

            }

            var content = request?.Content;
            // The null-conditional read also turns a null request into this same error.
            if (content == null || !content.IsMimeMultipartContent())
            {
                throw new Exception("Unsupported media type");
            }
            var rootDirectory = await GetRootDirectoryAsync(cancel);
            if (rootDirectory == null)
            {
                throw new Exception("Cannot find root directory " + azureShare);
            }

            CloudFileDirectory globalChatFilesDirectory =
                    rootDirectory.GetDirectoryReference("GlobalChatFiles");
            if (!await globalChatFilesDirectory.ExistsAsync(cancel))
            {
                await globalChatFilesDirectory.CreateAsync(cancel);
            }
            // Checking again after creation means a directory that still doesn't exist stops the
            // upload before anything is read.
            if (!await globalChatFilesDirectory.ExistsAsync(cancel))
            {
                throw new Exception("Cannot create directory ");
            }
            // The whole multipart body is buffered in memory before any part is handled.
            var provider = new MultipartMemoryStreamProvider();
            await content.ReadAsMultipartAsync(provider, cancel);
            List<ChatFileServerInfo> saved = new List<ChatFileServerInfo>();
            // Reading each part content.
            foreach (var part in provider.Contents)
            {
                cancel.ThrowIfCancellationRequested();

                // Parts without a file name, such as plain form fields, are skipped and add
                // nothing to the result.
                if (!string.IsNullOrEmpty(part.Headers.ContentDisposition.FileName))
                {
                    Guid fileId = Guid.NewGuid();
                    var buffer = await part.ReadAsByteArrayAsync();
                    cancel.ThrowIfCancellationRequested();

                    // CustomData and FileType come from request headers, so every file in one
                    // request shares them, and FileType.Unknown is passed as the fallback when the
                    // header is absent.
                    ChatFileServerInfo info = new ChatFileServerInfo()
                    {
                        Name = part.Headers.ContentDisposition.FileName.Replace("\"", string.Empty),
                        FileId = fileId,
                        UserId = userId,
                        Lenght = buffer.Length,
                        CustomData = request.Headers.Contains("CustomData")? request.Headers.GetValues("CustomData").FirstOrDefault():null,
                        FileType = Converter.ToEnum<FileType>(request.Headers.Contains("FileType")? request.Headers.GetValues("FileType").FirstOrDefault() : null, FileType.Unknown),
                        DestinationId = destinationId,
                        IsGroup = isGroup
                    };
                    // The quota check uses this part's byte count and runs before anything is
                    // stored for it.
                    await CheckIsInGlobalChatQuotaAsync(userId, info.Lenght, cancel);

                    // The record is saved before the upload, so the stored file name matches the
                    // FileId in the record.
                    var isSaved = await globalChatFileServerInfo.TrySaveGlobalChatFileInfoAsync(info, cancel);
                    if (isSaved)
                    {
                        // make a reference to a file object where the information is about to be saved
                        CloudFile file = globalChatFilesDirectory.GetFileReference(Converter.ToString(fileId, null));
                        await file.UploadFromByteArrayAsync(buffer, 0, buffer.Length, cancel);
                        saved.Add(info);

                    }
                    else
                    {
                        // Throwing here abandons the remaining parts, while files uploaded in
                        // earlier iterations stay on the share.
                        throw new Exception("Unable to save file info " + info.FileId.ToString());

                    }
                }
            }
            // This list is empty when no part carried a file name.
            return saved;


        }

        /// <summary>
        /// The interface's upload of a multipart request is this fuller version.
        /// </summary>
        Task<List<ChatFileServerInfo>> IGlobalChatFileServer.SetGlobalChatFilesAsync(string userId, string destinationId, bool isGroup, HttpRequestMessage request, CancellationToken cancel) => SaveGlobalChatFile(request, cancel, userId, destinationId, isGroup);

    }
}
