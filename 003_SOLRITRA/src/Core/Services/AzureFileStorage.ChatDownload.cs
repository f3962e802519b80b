/*
 * Downloads a global chat file from the Azure file share by resolving the GlobalChatFiles
 * directory under the root, looking up the file's metadata through the registered chat file info
 * source, and then reading the whole file into memory to return with that metadata.
 */
using Microsoft.Azure.Storage;
using Microsoft.Azure.Storage.File;
using SOLRITRA.Core.Entities;
using System;
using System.Data.Entity;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace SOLRITRA.Core.Services
{
    public partial class AzureFileStorage : StorageBase, IMeetingFileServer, IDisposable, IGlobalChatFileServer, IPollFileServer
    {
        async Task<Tuple<ChatFileServerInfo,byte[]>> IGlobalChatFileServer.GetGlobalChatFileAsync(Guid fileId, CancellationToken cancel)
        {
            if (globalChatFileServerInfo == null)
                throw new Exception($"IGlobalChatFileServerInfo not registered");
            CloudFileDirectory directory = await GetRootDirectoryAsync(cancel);
            if (directory == null)
                throw new Exception($"Cannot find root directory {azureShare}");
            CloudFileDirectory fileDirectory = directory.GetDirectoryReference("GlobalChatFiles");
            if (fileDirectory == null)
                return null;
            // A missing directory or an unknown file id yields null rather than an exception, so
            // callers treat null as not found.
            if (!await fileDirectory.ExistsAsync(cancel))
                return null;
            ChatFileServerInfo info = await globalChatFileServerInfo.TryGetGlobalChatFileInfoAsync(fileId, cancel);
            if (info == null)
                return null;

            CloudFile file = fileDirectory.GetFileReference(fileId.ToString());

            // Fetching the attributes first fills in Properties.Length, which sizes the buffer to
            // the exact file length.
            await file.FetchAttributesAsync(cancel);
            byte[] content = new byte[file.Properties.Length];
            await file.DownloadToByteArrayAsync(content, 0, cancel);
            info.Lenght = content.Length;
            return new Tuple<ChatFileServerInfo, byte[]>(info, content);
        }

    }
}
