namespace DravoVo
{
    #region Using Directives

    using System;
    using System.Collections.Generic;
    using System.DirectoryServices.AccountManagement;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using DravoVo.Utils;

    #endregion

    /// <summary>
    /// Interaction logic for the Recap Window.
    /// </summary>
    public partial class RecapWindow : BaseWindow
    {
        #region Step 3 - Load Files

        /// <summary>
        /// Step 3 - Load original and modified files.
        /// </summary>
        /// <param name="backward">True to indicate if navigation is backward.</param>
        private async Task GoToStep3Async(bool backward = false)
        {
            // The cancellation token from the processing
            CancellationToken token;

            // The cancellation token of this step
            CancellationToken stepToken;

            // The List of files names
            List<(string Name, string FileUrl)> currentOriginalFiles;

            // Any failure while loading is logged and the wizard goes back to step 1 without
            // awaiting it.
            try
            {
                {
                    // Cancel the previous step.
                    if (this.stepCTS != null)
                    {
                        // The previous step's source is cancelled before it is disposed, so work
                        // still holding its token sees the cancellation first.
                        Utils.Extensions.TryCancel(this.stepCTS);
                    }

                    // Dispose the previous cancellation token source.
                    this.stepCTS?.Dispose();

                    // Create a new cancellation token source for this step.
                    this.stepCTS = new CancellationTokenSource();

                    // Get the cancellation token for this step.
                    stepToken = this.stepCTS.Token;

                    // Dispose the previous processing view.
                    this.Processing?.Dispose();

                    // Create processing view.
                    this.Processing = new Processing("Files");

                    // Set processing label.
                    this.Processing.SetLabel(LanguageDictionary.Default.GetValue("RecapLoadFiles"));

                    // Get the cancellation token from the processing
                    token = this.Processing.Token;
                }

                // Set Items source (none while step 2's load was cancelled)
                currentOriginalFiles = (this.originalFiles.ItemsSource as List<FileManagerFile> ?? new List<FileManagerFile>())
                    .Select(x => (x.Name, FileUrl: x.FullPath)).ToList();

                // Set the current step.
                this.Step = 3;

                // Load files in background.
                List<FileManagerFile> files = await Task.Run(async () => 
                {
                    // Check cancellation, a navigation could have been triggered
                    if (token.IsCancellationRequested == true)
                    {
                        // Return
                        return null;
                    }

                    // The files to return
                    List<FileManagerFile> returnList = new List<FileManagerFile>();

                    // Page Nive
                    int pageNum = 1;

                    // Current Page
                    foreach (InkPage page in this.recapPages)
                    {
                        
                        // Check cancellation, a navigation could have been triggered
                        if (token.IsCancellationRequested == true)
                        {
                            // Return
                            return null;
                        }

                        // Each element of the current page
                        foreach (InkPageElement element in page.ElementsList.ToList())
                        {
                            // Update indicator
                            if (token.IsCancellationRequested == true)
                            {
                                // Return
                                return null;
                            }

                            // Check if this element can be sent
                            if (element.CanSend == false)
                            {
                                // Elements that cannot be sent are left out and are never compared
                                // or converted.
                                continue;
                            }

                            // Only elements without strokes are compared to originals; any element
                            // carrying ink is always turned into an attachment.
                            if (element.HasStrokes() == false)
                            {
                                // Skip the element if it matches an original file
                                bool isOriginal = false;

                                // The list grows during the walk, so each later stroke-free
                                // element is also checked against attachments produced earlier in
                                // this pass.
                                foreach ((string Name, string FileUrl) originalFile in currentOriginalFiles)
                                {
                                    // A match needs both the name (case ignored) and identical
                                    // file contents; a same-named file whose contents differ is
                                    // still offered.
                                    if (string.Equals(originalFile.Name, element.Name, StringComparison.OrdinalIgnoreCase) &&
                                        Utils.FileUtils.FilesContentsAreEqual(originalFile.FileUrl, element.FileUrl))
                                    {
                                        // Only reached when both name and contents agree.
                                        isOriginal = true;
                                        // One match is enough to skip the element.
                                        break;
                                    }
                                }

                                // An unchanged original is already offered in the original list,
                                // so it is not offered twice.
                                if (isOriginal == true)
                                {
                                    // Skipped elements add nothing to the list of known originals.
                                    continue;
                                }
                            }

                            // Elements that yield no attachment are dropped silently, and the page
                            // number still counts the page.
                            EmailAttachment fileAttachment = await element.GetEmailAttachmentAsync();
                            if (fileAttachment != null)
                            {
                                // The file is tied to the step token, not the processing token, so
                                // it belongs to this step's lifetime.
                                FileManagerFile fileToSend = new FileManagerFile(stepToken)
                                {
                                    FullPath =
                                        Utils.FileUtils.GetAbsolutePath(fileAttachment.FilePath)
                                };

                                // Names carry the 1-based page index, e.g. "report.pdf" from the
                                // second page becomes "P2 - report.pdf".
                                fileToSend.Name = $"P{pageNum.ToString()} - {fileAttachment.FileName}";
                                returnList.Add(fileToSend);

                                // Remember this file as an original one
                                currentOriginalFiles.Add((fileAttachment.FileName, fileAttachment.FilePath));
                            }
                        }

                        // The counter advances once per page, including pages that produced no
                        // file.
                        pageNum++;
                    }

                    // Set original files
                    return returnList;
                });

                // Check cancellation, a navigation could have been triggered
                if (token.IsCancellationRequested == true)
                {
                    // A Cancel on the overlay takes the overlay away; one a newer step put up stays.
                    if (this.Processing?.Token == token)
                        this.Processing = null;

                    // Return
                    return;
                }

                // Disable processing view.
                this.Processing?.Dispose();
                // Cleared after disposal so a later step's null check does not dispose it again.
                this.Processing = null;

                // Set Items source
                this.modifiedFiles.ItemsSource = files;

                // Select all files
                this.modifiedFiles.SelectAll();
                // Everything starts selected; the checkbox is set to match.
                this.selectAllModifiedFilesCheckbox.IsChecked = true;

                // Check if there is any file
                if (files.Count <= 0)
                {
                    // Back to the page's selector
                    if (backward == true)
                    {
                        // Move backward
                        await this.GoToStep2Async(true);

                        // Return
                        return;
                    }

                    // Move forward
                    await this.GoToStep4Async();

                    // Return
                    return;
                }
            }
            catch (Exception exception)
            {
                // Indicate there was an error with exception
                ServiceLocator.Default.Resolve<ILogger>()?.Error(exception);

                // Redirect to the first step
                this.GoToStep1Async().Forget(true);
            }
        }

        #endregion
    }
}
