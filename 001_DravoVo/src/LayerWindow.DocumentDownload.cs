using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DravoVo.Utils;

namespace DravoVo
{
    /// <summary>
    /// Interaction logic for LayerWindow.xaml
    /// </summary>
    public partial class LayerWindow : BaseWindow
    {
        /// <summary>
        /// Downloads one meeting document into rootFolder/FolderName/Name and notifies listeners
        /// with the written path. A missing download result writes nothing and sends no notice.
        /// </summary>
        async Task AppServerOnAddDocumentImpl(MeetingDocument document, CancellationToken token)
        {
            if (token.IsCancellationRequested)
            {
                return;
            }
            var extension = document.Name;
            String fullpath = Path.Combine(rootFolder, document.FolderName, extension);
            // Name and FolderName come from the document, so a name with ".." or a rooted path
            // could resolve outside rootFolder. Such documents are dropped before any download.
            if (!IsUnderFolder(rootFolder, fullpath))
            {
                return;
            }
            var tuple = await tryGetFileAsync(document.FileId, token);
            // A cancel during the download throws here, rather than returning quietly as the check
            // above does, so nothing is written after cancellation.
            token.ThrowIfCancellationRequested();
            var data = tuple?.Item2;
            if (data != null)
            {
                FileUtils.WriteAllBytes(fullpath, data);
                if (String.Equals(document.FolderName, "Documents", StringComparison.OrdinalIgnoreCase))
                {
                    // The hidden sidecar is written only for the Documents folder. For
                    // "report.pdf" it is "report.pdf.mpinfo" and holds the UserUniqueId as JSON.
                    var filename = fullpath + ".mpinfo";
                    var info = JsonConvert.SerializeObject(new { documentUniqueId = document.UserUniqueId });
                    FileUtils.WriteAllBytes(filename, Encoding.UTF8.GetBytes(info));
                    File.SetAttributes(filename, FileAttributes.Hidden);
                }
                await Messenger.Default.NotifyAsync("AppServerOnAddDocument", fullpath);
            }
        }

        private static bool IsUnderFolder(string baseFolder, string path)
        {
            // An empty base resolves against the current directory. The trailing separator stops a
            // sibling like "C:\root2" from matching the base "C:\root".
            var basePath = Path.GetFullPath(String.IsNullOrEmpty(baseFolder) ? "." : baseFolder);
            if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                basePath += Path.DirectorySeparatorChar;
            }
            var full = Path.GetFullPath(path);
            return full.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }

#if OTHER_VERSION // rests on Dispatcher.invokeOnMain, which exists nowhere; nothing calls it (a server screenshot goes before its page through LayerWindow.ServerMessages's AppServerOnAddDocumentAsync) (README)
        /// <summary>
        /// Errors are swallowed at both levels, so one bad file cannot stop the rebuild or raise on
        /// the UI thread.
        /// </summary>
        public void RebuildPreviewWhiteboardList()
        {
            try
            {
                var currentFolder = Path.Combine(rootFolder, "Screenshots");
                var files = Directory.EnumerateFiles(currentFolder).ToList();
                foreach (var filePath in files)
                {
                    // Each file is handed to the UI thread separately, since previewWhiteboardList
                    // is touched only there.
                    Application.Current.Dispatcher.invokeOnMain(() =>
                    {
                        try
                        {
                            var folderName = new DirectoryInfo(Path.GetDirectoryName(filePath)).Name;
                            var findFilename = Path.GetFileName(filePath);
                            if (String.Equals(folderName, "Screenshots", StringComparison.OrdinalIgnoreCase) &&
                                findFilename.StartsWith("screenshot-", StringComparison.OrdinalIgnoreCase))
                            {
                                // For "screenshot-x-page-3.png" this yields "3", which is matched
                                // against the preview keys. Files whose page key has no preview
                                // are skipped.
                                var pageKey = Path.GetFileNameWithoutExtension(findFilename.RightToLast("-page-", false, StringComparison.OrdinalIgnoreCase));
                                var preview = previewWhiteboardList.Select((p, i) => new { Item = p, Index = i }).FirstOrDefault(p => p.Item.Key == pageKey);
                                int index = preview == null ? -1 : preview.Index;
                                if (index >= 0)
                                {
                                    // The new preview goes in ahead of the existing entry, which
                                    // keeps its place one index later.
                                    previewWhiteboardList.Insert(index, new InkPagePreview(filePath));
                                }
                            }
                        }
                        catch
                        {

                        }
                    });
                }
            }
            catch
            {

            }
        }
#endif
    }
}
