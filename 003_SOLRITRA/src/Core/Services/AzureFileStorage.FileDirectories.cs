/*
 * Resolves directory references on the Azure file share named by azureShare, parsing the
 * azureConnection string again on every call. Both overloads return null when the share is absent,
 * so callers must check the result before using it.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Azure.Storage;
using Microsoft.Azure.Storage.File;

namespace SOLRITRA.Core.Services
{
    public partial class AzureFileStorage : StorageBase, IMeetingFileServer, IDisposable, IGlobalChatFileServer, IPollFileServer
    {
        private async Task<CloudFileDirectory> GetFileDirectory(CancellationToken cancel)
        {
            CloudFileShare share;

            // Cancellation is checked before any parsing or network work, and the token is also
            // passed to the existence check.
            cancel.ThrowIfCancellationRequested();

            var storageAccount = Microsoft.Azure.Storage.CloudStorageAccount.Parse(azureConnection);
            var fileClient = storageAccount.CreateCloudFileClient();
            share = fileClient.GetShareReference(azureShare);
            // The body always returns, so this loop runs at most once and acts as an existence
            // test.
            while (share != null && await share.ExistsAsync(cancel))
            {
                CloudFileDirectory rootDir = share.GetRootDirectoryReference();
                return rootDir;
            }

            return null;
        }

        private async Task<CloudFileDirectory> GetFileDirectory(Guid meetingId, CancellationToken cancel)
        {
            CloudFileShare share;

            cancel.ThrowIfCancellationRequested();


            var storageAccount = CloudStorageAccount.Parse(azureConnection);

            var fileClient = storageAccount.CreateCloudFileClient();

            share = fileClient.GetShareReference(azureShare);
            while (share != null && await share.ExistsAsync(cancel))
            {
                CloudFileDirectory rootDir = share.GetRootDirectoryReference();
                // This only builds a reference. The meeting folder, named by the Guid's default
                // hyphenated text, is not checked to exist.
                CloudFileDirectory meetingDir = rootDir.GetDirectoryReference(meetingId.ToString());
                return meetingDir;
            }

            return null;
        }
    }
}
