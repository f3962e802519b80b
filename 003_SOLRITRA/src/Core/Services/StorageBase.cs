/*
 * Gives the storage services shared access to an Azure file share. Each operation reads the
 * StorageConnection setting, parses it into an account and resolves the share named by azureShare,
 * which the derived class must set first. Lookups return null or throw when the share or root
 * directory is missing and never create them. The file helpers upload a file, delete a single file
 * or clear the top-level files of a directory. Template uploads accept only a few extensions and
 * put the file in a fixed template folder under the share root.
 */
using Microsoft.Azure.Storage;
using Microsoft.Azure.Storage.File;
using SOLRITRA.Core.Common;
using System.IO;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace SOLRITRA.Core.Services
{
	abstract public partial class StorageBase
	{
        /// <summary>
        /// The name of the cloud file share, set by the storage that derives from this class.
        /// </summary>
        protected string azureShare;

        /// <summary>
        /// The StorageConnection setting, read through the registered settings service.
        /// </summary>
        protected string getAzureStorageConnectionString()
        {
            // The settings service is disposed as soon as the value is read, and a missing setting
            // falls back to the default passed here.
            using (var settings = ServiceLocator.Default.Resolve<ISettingsService>())
            {
                return settings.TryGetValue("StorageConnection", "");
            }
        }

        /// <summary>
        /// Builds a new account and file client on every call; a share that does not exist yields
        /// null rather than an exception.
        /// </summary>
        protected async Task<CloudFileShare> GetRootShareAsync(CancellationToken cancel)
        {
            var account = CloudStorageAccount.Parse(getAzureStorageConnectionString());

            var filesClient = account.CreateCloudFileClient();

            var share = filesClient.GetShareReference(azureShare);

            if (await share.ExistsAsync(cancel) == false) return null;

            return share;
        }

        protected async Task<CloudFileDirectory> GetRootDirectoryAsync(CancellationToken cancel)
        {
            var share = await GetRootShareAsync(cancel);

            // A missing share throws but a missing root directory returns null, so callers must
            // handle both outcomes.
            if (share == null) throw new Exception($"Cannot find share for {azureShare}");

            var rootFolder = share.GetRootDirectoryReference();

            if (await rootFolder.ExistsAsync(cancel) == false)
            {
                return null;
            }

            return rootFolder;
        }
      
        /// <summary>
        /// The remote name comes from fileName, not from filePath, so a file can be stored under a
        /// different name than it has on disk.
        /// </summary>
        protected async Task AddFileAsync(CloudFileDirectory directory, string fileName, string filePath, CancellationToken cancel)
        {
            var file = directory.GetFileReference(fileName);

            await file.UploadFromFileAsync(filePath);

            await file.SetPropertiesAsync();
        }

        protected async Task<bool> DeleteFileAsync(CloudFileDirectory directory, string fileName, CancellationToken cancel)
        {
            cancel.ThrowIfCancellationRequested();

            var deleteFile = directory.GetFileReference(fileName);
            if (deleteFile == null) return false;

            // Returns false instead of throwing when the file is absent, so the result tells
            // whether a delete happened.
            var exists = await deleteFile.ExistsAsync(cancel);
            if (exists == false) return false;

            await deleteFile.DeleteAsync(cancel);

            return true;
        }

        protected async Task<bool> DeleteAllFileAsync(CloudFileDirectory targetFolder, CancellationToken cancel)
        {
            cancel.ThrowIfCancellationRequested();

            // Only a null folder returns false; an empty folder still returns true, and
            // subdirectories are left in place.
            if (targetFolder == null) return false;

            var files = targetFolder.ListFilesAndDirectories();
           
            foreach (var fileItem in files)
            {
                cancel.ThrowIfCancellationRequested();

                if (fileItem.GetType() == typeof(CloudFile))
                {
                    var f = fileItem as CloudFile;
                    if (f != null)
                        await f.DeleteAsync(cancel);
                }
            }

            return true;
        }

        protected async Task<Tuple<string, string>> UploadTemplateAsync(string documentFullPath, string azureShareName, CancellationToken cancel)
        {
            // The extension is taken without its dot and lowercased, so "Notice.DOCX" gives "docx"
            // and passes the check below.
            var DocumentExt = Path.GetExtension(documentFullPath).Substring(1).ToLower();

            if (DocumentExt != "doc" && DocumentExt != "docx" && DocumentExt != "html" && DocumentExt != "download")
            {
                throw new Exception("Illegal file type, only support doc, docx, html and extra files");
            }

            if (File.Exists(documentFullPath) == false) throw new FileNotFoundException($"Can't find template file: {documentFullPath}");

            var account = CloudStorageAccount.Parse(getAzureStorageConnectionString());

            var filesClient = account.CreateCloudFileClient();

            var share = filesClient.GetShareReference(azureShareName);

            // Returns null when the share or its root directory is missing, whereas
            // GetRootDirectoryAsync throws for a missing share.
            if (await share.ExistsAsync(cancel) == false) return null;

            var rootFolder = share.GetRootDirectoryReference();

            if (await rootFolder.ExistsAsync(cancel) == false) return null;

            // The template folder is created on demand directly under the share root.
            var meetingNoticeFolder = rootFolder.GetDirectoryReference(Consts.DocumentTemplateFolder);

            if (await meetingNoticeFolder.ExistsAsync(cancel) == false)
            {
                await meetingNoticeFolder.CreateAsync(cancel);
            }

            var documentFile = Path.GetFileName(documentFullPath);
            var docFile = meetingNoticeFolder.GetFileReference(documentFile);

            {
                await docFile.UploadFromFileAsync(documentFullPath);
            }

            // The first item is the share name, a slash and Consts.DocumentTemplateFolder; the
            // second is the stored file name, for example Notice.docx for a local path ending in
            // Notice.docx.
            return new Tuple<string, string>($"{azureShareName}/{Consts.DocumentTemplateFolder}", documentFile);
        }
    }
}
