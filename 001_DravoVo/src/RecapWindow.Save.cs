/*
 * Builds the recap file on a background thread from the selected pages and file lists, then
 * handles it by the folder type the user chose: attach it to an email through a send dialog,
 * upload it to the AD drive, or leave it where it was written. Before starting it replaces the
 * step cancellation source and the Processing overlay, and the overlay's token decides whether the
 * run was cancelled. The run ends on step 5 with a success or error message, goes back to step 4,
 * or closes the window after a sent email.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DravoVo.Utils;
using Exception = System.Exception;

namespace DravoVo
{
	public partial class RecapWindow : BaseWindow
	{
		private async Task SaveAsync(FileManagerFolder fmFolder)
		{
			try
			{
				// Stops any work still running from an earlier step before a new source replaces
				// it.
				stepCTS?.TryCancel();
				stepCTS?.Dispose();
				stepCTS = new CancellationTokenSource();

				Processing?.Dispose();
				// The local copy lets later code tell whether Processing has since been replaced
				// by another run.
				Processing processing = Processing = new Processing("Recap");
				Processing.SetLabel(LanguageDictionary.Default.GetValue("GlobalProcessing"));
				CancellationToken token = Processing.Token;

				// The list's own selection: ListBoxEx's Selected stays null while the list was never
				// loaded, as when the countdown went past step 1.
				List<RecapPreview> currentListPages = listPages.SelectedItems.Cast<RecapPreview>().OrderBy(page => page.Index).ToList();
				// A files list whose step was skipped (nothing in it) never loaded, so its Selected is still null.
				List<FileManagerFile> currentOriginalFiles = (originalFiles.Selected ?? new object[0]).Cast<FileManagerFile>().ToList();
				List<FileManagerFile> currentModifiedFiles = (modifiedFiles.Selected ?? new object[0]).Cast<FileManagerFile>().ToList();

				// The overlay's token, not stepCTS, is passed to the build, so the overlay's
				// Cancel is what stops it.
				string destination = await Task.Run(() => CreateRecapFiles(fmFolder, currentListPages, currentOriginalFiles, currentModifiedFiles, processing, token));
				// A cancelled build shows no result step at all, even though a path may have come
				// back. A Cancel on the overlay takes the overlay away and leaves step 4 as it was.
				if (token.IsCancellationRequested)
				{
					// Clears only this run's overlay, leaving a newer run's overlay in place.
					if (Processing == processing)
						Processing = null;
					return;
				}

				if (fmFolder.FolderType == FolderType.Email)
				{
					List<EmailAttachment> attachment = new List<EmailAttachment>();
					attachment.Add(new EmailAttachment(destination, Path.GetFileName(destination)));
					SendEmailWindow sendEmailWindow = new SendEmailWindow(attachment, ApplicationManager.Default.CurrentMeeting.Participants?.ToList()) { Owner = this };
					this.TryHide();
					sendEmailWindow.ShowDialog();
					bool? result = sendEmailWindow.Result;
					// Only an explicit false counts as failure; true or null closes the window.
					if (result == false)
					{
						PromptDialog.ShowInfo(this, LanguageDictionary.Default.GetValue("SendEmailError"), null);
						this.TryShow();

						await GoToStep4Async();
					}
					else
					{
						this.TryClose();
					}
					// The built file is deleted whether or not the email went out, and the delete
					// is not awaited.
					FileUtils.TryDeleteAsync(destination, 2000, true, default(CancellationToken)).Forget(true);
				}
				else if (fmFolder.FolderType == FolderType.ADDrive)
				{
					processing.SetProgress(0);
					processing.SetLabel(LanguageDictionary.Default.GetValue("RecapFileUploading"));

					bool isConnected = await ADDriveManager.Default.TryConnectAsync();
					if (isConnected)
					{
						// With no tag on the selected folder, the upload goes to the drive root.
						ADManagerItem targetItem = (saveFolders.SelectedFolder.Tag ?? ADDriveManager.Default.RootDrive) as ADManagerItem;
						bool isUploaded = await ADDriveManager.Default.TryUploadFileAsync(targetItem, destination, default(CancellationToken));
						if (isUploaded)
						{
							await GoToStep5Async(string.Format(LanguageDictionary.Default.GetValue("RecapUploadingSuccess"), Path.GetFileName(destination)), true);
						}
						else
						{
							await GoToStep5Async(LanguageDictionary.Default.GetValue("RecapError"), false);
						}
					}
					else
					{
						// A failed connection returns to step 4 without an error message.
						await GoToStep4Async();
					}
					FileUtils.TryDeleteAsync(destination, 2000, true, default(CancellationToken)).Forget(true);
				}
				else if (FileUtils.GetPathType(destination) == FileUtils.PathType.File)
				{
					// A local save counts as success only if a file exists at the returned path.
					await GoToStep5Async(string.Format(LanguageDictionary.Default.GetValue("RecapSavedIn"), destination), true);
				}
				else
				{
					await GoToStep5Async(LanguageDictionary.Default.GetValue("RecapError"), false);
				}
			}
			catch (Exception ex)
			{
				// Any exception, including one from the email or upload paths, ends on step 5 with
				// the error message.
				ServiceLocator.Default.Resolve<ILogger>()?.Error(ex);
				await GoToStep5Async(LanguageDictionary.Default.GetValue("RecapError"), false);
			}
		}
	}
}
