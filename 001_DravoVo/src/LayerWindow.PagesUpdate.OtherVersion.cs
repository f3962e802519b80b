/*
 * Brings the layer window's local whiteboard state in line with the server meeting snapshot. Ink
 * pages and previews whose keys no longer exist are dropped. Each page's strokes are rebuilt at
 * the window's scale and its thumbnail is reset to blank, then its elements are reconciled.
 * Preview, background, element and document loads are queued as pending actions, with the selected
 * page first. Files in the shared folder's subfolders that no server document claims are deleted,
 * the queue runs in the background, and tcs gets true on success or false on an exception.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DravoVo.Utils;
using System.Threading;
using System;
using System.Windows.Controls;

namespace DravoVo
{
	/// <summary>
	/// Interaction logic for LayerWindow.xaml
	/// </summary>
	public partial class LayerWindow : BaseWindow
	{
		private async Task UpdatePagesAsync(IProgress<string> progress = null)
		{
			try
			{
				if (cancel.IsCancellationRequested)
					return;

				PendingCollections backgroundActions = new PendingCollections();
				// Ends any stroke in progress, both on the current page and on every InkCanvasEx
				// found below this window, before strokes are cleared and rebuilt.
				EndCurrentPageDrawing();
				this.FindRecursiveChilds<InkCanvasEx>(null, 1000).ForEach(canvas => canvas.EndDrawing());

				string selectedPageKey = serverMeeting.SelectedPageKey;
				List<KeyValuePair<string, MeetingPage>> itemPages = serverMeeting.Pages.OrderBy(page => page.Value.CreationDate).ToList();
				// Cached ink pages are keyed as "inkWhite§" plus the page key, so page "p1" maps
				// to "inkWhite§p1". Entries with no matching server page are removed.
				inkPagesState.Keys.Where(key => key.StartsWith("inkWhite§")).ToList().ForEach(key =>
				{
					if (!itemPages.Any(page => "inkWhite§" + page.Key == key))
						inkPagesState.TryRemove(key, out _);
				});

				// Walks backwards so that RemoveAt does not shift unvisited items. Previews with
				// an empty key or no matching server page are disposed and removed.
				for (int index = previewWhiteboardList.Count - 1; index >= 0; index--)
				{
					if (cancel.IsCancellationRequested)
						return;

					if (string.IsNullOrEmpty(previewWhiteboardList[index].Key) || !itemPages.Any(page => page.Key == previewWhiteboardList[index].Key))
					{
						previewWhiteboardList[index].Dispose();
						previewWhiteboardList.RemoveAt(index);
					}
				}

				progress?.Report(LanguageDictionary.Default.GetValue("LayerUpdatingPages"));

				foreach (var page in itemPages)
				{
					if (cancel.IsCancellationRequested)
						return;

					Size pageSize = page.Value.Size;
					// The uniform fit factor is the smaller of the two ratios. Example: a 1000x600
					// render size and a 2000x1000 page give min(0.5, 0.6) = 0.5, so the new size
					// is 1000x500.
					double factor = Math.Min(RenderSize.Width / pageSize.Width, RenderSize.Height / pageSize.Height);
					Size newSize = new Size(factor * pageSize.Width, factor * pageSize.Height);
					var inkPage = GetStateInkPage("inkWhite§" + page.Key, true);
					inkPage.Size = newSize;
					// Strokes are cleared and then re-added, scaled by the same factor, so
					// repeated updates never accumulate duplicate strokes.
					inkPage.ClearStrokes();

					if (page.Value.Strokes != null && page.Value.Strokes.Count > 0)
						page.Value.Strokes.Select(stroke => stroke.ToStroke(factor)).ToArray().ForEach(stroke => inkPage.AddStroke(stroke));

					inkPage.CreationDate = page.Value.CreationDate;
					inkPage.Background = Converter.ToColorBrush(page.Value.Background, null, true, true);
					inkPage.GridType = Converter.ToEnum<GridType>(page.Value.GridType, GridType.None);

					InkPagePreview pagePreview = previewWhiteboardList.FirstOrDefault(preview => preview.Key == page.Key);
					// Existing previews get a white bitmap sized to fit previewSize. The real
					// thumbnail comes later from the queued UpdatePagePreviewAsync.
					Size thumbnailSize = ImageUtils.TransformSize(inkPage.Size, previewSize, false);
					BitmapSource blankImage = ImageUtils.CreateBitmap((int)thumbnailSize.Width, (int)thumbnailSize.Height, Colors.White);
					if (pagePreview != null)
						await pagePreview.SetImageAsync(ImageUtils.BitmapSourceToByte(blankImage));
				}

				// The selected page sorts as 0 and all others as 1, so its actions are queued
				// first. OrderBy is stable, so the rest keep their creation-date order.
				foreach (var page in itemPages.OrderBy(item => item.Key == selectedPageKey ? 0 : 1))
				{
					if (cancel.IsCancellationRequested)
						return;

					Size containerSize = page.Value.Size;
					var inkPage = GetStateInkPage("inkWhite§" + page.Key, true);
					// Actions are tagged with the page key so that PrioritizeKey can later move
					// them forward.
					backgroundActions.Add(new PendingAction(page.Key, DateTime.Now, token => UpdatePagePreviewAsync(page.Key, token)));
					backgroundActions.Add(new PendingAction(page.Key, DateTime.Now, token => LoadPageBackgroundAsync(page.Value, token)));

					if (page.Value.Elements != null && page.Value.Elements.Count > 0)
					{
						// Removes elements the server no longer lists. The loop runs backwards
						// because removal shrinks ElementsList.
						for (int index = inkPage.ElementsList.Count - 1; index >= 0; index--)
						{
							if (cancel.IsCancellationRequested)
								return;

							if (!page.Value.Elements.Any(item => item.Key == inkPage.ElementsList[index].Key))
								inkPage.RemoveElement(inkPage.ElementsList[index].Key);
						}

						foreach (var element in page.Value.Elements)
						{
							if (cancel.IsCancellationRequested)
								return;

							// A new element with non-empty Content gets its container size and
							// key, is added, and has its content load queued. An element that
							// already exists, or one with empty Content, goes to UpdateElement
							// instead.
							if (!inkPage.ElementsList.Any(item => item.Key == element.Key) && !string.IsNullOrEmpty(element.Value.Content))
							{
								element.Value.ContainerSize = containerSize;
								element.Value.Key = element.Key;
								inkPage.AddElement((ElementInfo)element.Value);
								backgroundActions.Add(new PendingAction(page.Key, DateTime.Now, token => LoadElementAsync(inkPage, element.Value, token)));
							}
							else
								inkPage.UpdateElement((ElementInfo)element.Value);
						}
					}
					else
						inkPage.ClearElements();
				}

				Meeting meeting = ApplicationManager.Default.Meeting;
				string rootFolder = meeting.SharedFolder;

				progress?.Report(LanguageDictionary.Default.GetValue("LayerUpdatingFiles"));
				if (serverMeeting.Documents != null && serverMeeting.Documents.Count > 0)
				{
					foreach (var currentDocument in serverMeeting.Documents)
					{
						// Document downloads carry no page key, so PrioritizeKey cannot promote
						// them.
						backgroundActions.Add(new PendingAction(token => DownloadDocumentAsync(currentDocument, rootFolder, token)));
					}
				}
				progress?.Report(LanguageDictionary.Default.GetValue("LayerRemoving"));

				// The directory listing runs on the thread pool. A missing root folder yields an
				// empty list.
				List<string> folders = await Task.Run(() => Directory.Exists(rootFolder) ? Directory.GetDirectories(rootFolder).ToList() : new List<string>());
				if (cancel.IsCancellationRequested)
					return;

				if (folders != null && folders.Count > 0)
				{
					for (int folderIndex = folders.Count - 1; folderIndex >= 0; folderIndex--)
					{
						if (cancel.IsCancellationRequested)
							return;

						string currentFolder = folders[folderIndex];
						string folderName = Path.GetFileName(currentFolder);
						List<string> files = await Task.Run(() => Directory.GetFiles(currentFolder).ToList());

						for (int fileIndex = files.Count - 1; fileIndex >= 0; fileIndex--)
						{
							if (cancel.IsCancellationRequested)
								return;

							string path = files[fileIndex];
							string findFilename = Path.GetFileName(path);
							// A ".mpinfo" file is matched by its name without that extension, so
							// "report.pdf.mpinfo" is checked as "report.pdf".
							if (findFilename.Trim().EndsWith(".mpinfo", StringComparison.OrdinalIgnoreCase))
								findFilename = Path.GetFileNameWithoutExtension(findFilename);

							// A file is kept only when a document's FindFilename matches it
							// case-insensitively and one of that document's FindFolders, after
							// EncryptValue, equals the folder name.
							MeetingDocument currentDocument = serverMeeting.Documents?.FirstOrDefault(document =>
							{
								return string.Equals(document.FindFilename, findFilename, StringComparison.OrdinalIgnoreCase)
									&& document.FindFolders.Any(folder => folder.EncryptValue() == folderName);
							});

							if (currentDocument == null)
							{
								// Attributes are reset to Normal first so that a read-only file
								// can still be deleted.
								File.SetAttributes(path, FileAttributes.Normal);
								File.Delete(path);
							}
						}
					}
				}

				if (IsWhiteboard)
				{
					// In whiteboard mode a different selected page is opened without awaiting.
					// Otherwise only the key is recorded.
					if (CurrentWhiteboardPageKey != selectedPageKey)
						OpenPageAsync(selectedPageKey, false).Forget(true);
				}
				else
					CurrentWhiteboardPageKey = serverMeeting.SelectedPageKey;

				if (backgroundActions.Count > 0)
				{
					// The registration makes cancelling cancel also stop the background work.
					// onComplete later unhooks the handler and disposes the registration and the
					// source.
					CancellationTokenSource backgroundCTS = new CancellationTokenSource();
					CancellationToken backgroundCancel = backgroundCTS.Token;
					CancellationTokenRegistration backgroundRegistration = cancel.Register(() => backgroundCTS.Cancel());

					// While background work runs, switching pages moves that page's queued actions
					// to the front.
					DependencyPropertyChangedEventHandler currentPageChanged = (sender, args) => backgroundActions.PrioritizeKey(args.NewValue as string);
					CurrentWhiteboardPageKeyChanged += currentPageChanged;
					cancel.Register(() => CurrentWhiteboardPageKeyChanged -= currentPageChanged);

					Action onComplete = null;
					onComplete = () =>
					{
						CurrentWhiteboardPageKeyChanged -= currentPageChanged;
						backgroundRegistration.Dispose();
						backgroundCTS.Dispose();
					};

					backgroundActions.StartProcessInBackground(backgroundCancel, true, 5, 500, ThreadPriority.Lowest, onComplete);
				}

				meeting.SetMagocastServerUrl(serverMeeting.MagocastServerUrl);
				// TrySetResult avoids an exception if tcs was already completed.
				tcs.TrySetResult(true);
			}
			catch (Exception e)
			{
				// Exceptions raised after cancellation are not logged, but tcs is still completed
				// with false.
				if (!cancel.IsCancellationRequested)
				{
					ServiceLocator.Default.Resolve<ILogger>()?.Error(e);
				}

				tcs.TrySetResult(false);
			}
		}
	}
}
