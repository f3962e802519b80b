/*
 * Builds the viewer for document files shown as list box items, exports the current page as a PNG,
 * and produces an email attachment with ink drawn over it. TryCreateContentAsync creates a
 * DocumentViewerControl and links it to the item's InkPageElement through event handlers that keep
 * the page index, reload state and ink layer visibility in step. It adds the viewer to the
 * container at background priority and then waits on a TaskCompletionSource. That wait ends true
 * once the document size is known and the Initialize callback finishes, or false on a load error,
 * an empty page list or unload. GetEmailAttachmentAsync returns the file unchanged when there are
 * no strokes; otherwise it rebuilds the PDF page by page with each page's strokes stamped on top.
 */
using System;
using System.IO;
using System.Linq;
using iTextSharp.text.pdf;
using DravoVo.Utils;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Threading;
using Artefact.Animation;
using iTextSharp.text;

namespace DravoVo
{
	public class DocumentElementFactory : FileElementFactoryBase
	{
		public override bool CanDuplicate => true;
		public override bool CanDuplicateAsImage => true;
		public override bool CanOpen => true;
		public override bool CanSend => true;
		public override bool CanDrawOver => true;

		/// <summary>
		/// A new array is built on each access.
		/// </summary>
		public override string[] AllowedExtensions =>
			new[] { ".pdf", ".docx", ".doc", ".rtf", ".htm", ".html", ".mht", ".odt", ".xml", ".epub", ".xls", ".xlsx", ".ppt", ".pptx" };

		/// <summary>
		/// Returns the viewer, or null if the element is disposed, loading fails, the item unloads
		/// before it is ready, or an exception is thrown and logged.
		/// </summary>
		public override async Task<System.Windows.FrameworkElement> TryCreateContentAsync(System.Windows.Controls.ListBoxItem listBoxItem, Action onDataEdited = null)
		{
            try
            {
				var that = this;
				DocumentViewerControl content = null;
                var inkPageElement = listBoxItem.DataContext as InkPageElement;
				if (inkPageElement.IsDisposed)
				{
                    return null;
                }
                // Only the Initialize callback completes this with true; every other path
                // completes it with false, and TrySetResult lets the first result win.
                var tcs = new TaskCompletionSource<bool>();
				var container = listBoxItem.FindRecursiveChildByName<Grid>("contentCnt");
                var loader = container.FindRecursiveChildByName<ContentControl>("loader");
                var innerInks = listBoxItem.FindRecursiveChildByName<InkCanvasEx>("innerInks");
                Action removeTools = null;
                // Stays false until the pages exist, so index syncing and reload handling do
                // nothing during the first load.
                bool contentLoaded = false;
                if (innerInks != null)
                    innerInks.AutoAlphaTo(0);
				// The viewer starts at opacity 0, which updateInnerInksVisibility treats as
				// hidden.
				content = new DocumentViewerControl()
				{
					Name = "content", Path = new[] { inkPageElement.FileUrl }, Stretch = StretchMode.Fill, Opacity = 0
				};

				// Ink shows only when content is loaded, not scrolling and visible; it fades in
				// over 0.2 s and hides at once.
				void updateInnerInksVisibility()
				{
                    if (!contentLoaded || content.IsInScroll || content.Opacity <= 0)
                        innerInks?.AutoAlphaTo(0, 0, AnimationTransitions.SineEaseOut, 0);
					else
                        innerInks?.AutoAlphaTo(1, 0.2, AnimationTransitions.SineEaseOut, 0);
				}

				System.Windows.RoutedEventHandler pathLoaded = (sx, ex) =>
				{
					if(content.PagesList != null && content.PagesList.Count != 0)
					{
						// Clamps the saved index to the page range: with 5 pages, 7 becomes 4 and
						// -1 becomes 0. contentLoaded is set after this assignment, so the
						// resulting SelectedIndexChanged is not written back to the element.
						int newIndex = Math.Min(content.PagesList.Count - 1, Math.Max(0, inkPageElement.CurrentIndex));
						content.SelectedIndex = newIndex;
                        contentLoaded = true;
                        updateInnerInksVisibility();
					}
					else
                        tcs.TrySetResult(false);
                };
                System.Windows.RoutedEventHandler pathError = (sx, ex) => { tcs.TrySetResult(false); };
                DependencyPropertyChangedEventHandler selectedIndexChanged = (sx, ex) =>
                {
                    if (contentLoaded)
                    {
                        inkPageElement.SetCurrentIndex((int) ex.NewValue, contentLoaded, false);
                    }
                };

                EventHandler<bool> currentIndexChanged = (sx, updated) =>
				{
					if (contentLoaded)
					{
                        // The handler is detached around the assignment so that setting the
                        // viewer's index does not call SetCurrentIndex again.
                        content.SelectedIndexChanged -= selectedIndexChanged;
						content.SelectedIndex = inkPageElement.CurrentIndex;
                        content.SelectedIndexChanged += selectedIndexChanged;
					}
				};

                EventHandler dataChanged = (sx, ex) =>
				{
					if (contentLoaded)
					{
                        // Resets the loaded flag, shows the loader and reloads in the background;
                        // Browsable is turned off even when nothing was loaded.
                        contentLoaded = false;
						loader.Visibility = Visibility.Visible;
                        content.LoadDocumentAsync().Forget(true);
                    }
                    inkPageElement.Browsable = false;
                };

				// Places a button in the popup's CustomButtons area that toggles Browsable;
				// removeTools undoes this when the popup closes or the viewer unloads.
				initializeTools = popupElement =>
				{
					if (popupElement == null || popupElement.IsDisposed())
						return;
                    EventHandler closed = (sx, ex) =>
					{
                        removeTools?.Invoke();
                    };
					popupElement.Closed += closed;
                    var customButtons = popupElement.FindRecursiveChildByName<ContentControl>("CustomButtons");
                    var editButton = new ButtonEx() { Style = popupElement.TryFindResource("BrowseButtonStyle") as Style };
                    editButton.Click += async (sx, ex) =>
                    {
                        try
                        {
							// Hit testing is off during the 300 ms delay, and the finally block
							// turns it back on and closes the popup even if the toggle throws.
							editButton.IsHitTestVisible = false;
							await Task.Delay(300);
							inkPageElement.Browsable = !inkPageElement.Browsable;
                        }
                        catch
                        {
                        }
                        finally
                        {
                            editButton.IsHitTestVisible = true;
							popupElement.Close();
                        }
                    };
					customButtons.Content = editButton;
				    removeTools = () =>
				    {
                        popupElement.Closed -= closed;
                        customButtons.Content = null;
                    };
				};

				// Every subscription made here is removed in the Unloaded handler below.
				inkPageElement.CurrentIndexChanged += currentIndexChanged;
				inkPageElement.DataChanged += dataChanged;
                content.DocumentSizeChanged += documentSizeChanged;
                content.PathLoaded += pathLoaded;
                content.PathError += pathError;
                content.SelectedIndexChanged += selectedIndexChanged;
				content.IsInScrollChanged += isInScrollChanged;

				Action addContent = () =>
				{
                    container.Children.Add(content);
				};
                // On unload, detaches all handlers, drops the tool hooks and completes the wait
                // with false, so an item unloaded before it is ready yields null.
                DravoVo.Utils.ControlExtensions.InsertRouteEventHandler(content, "Unloaded", (RoutedEventHandler)((object sender, RoutedEventArgs e) =>
                {
                    inkPageElement.CurrentIndexChanged -= currentIndexChanged;
                    inkPageElement.DataChanged -= dataChanged;
                    content.DocumentSizeChanged -= documentSizeChanged;
                    content.PathLoaded -= pathLoaded;
                    content.PathError -= pathError;
                    content.SelectedIndexChanged -= selectedIndexChanged;
					content.IsInScrollChanged -= isInScrollChanged;
                    initializeTools = null;
                    removeTools?.Invoke();
					tcs.TrySetResult(false);
                }), 0);

                var result = content;
                // The viewer is added later at Background priority, and the await below waits for
                // one of the handlers to finish the task.
                listBoxItem.Dispatcher.InvokeAsync(addContent, DispatcherPriority.Background);
                if (await tcs.Task== false)
                {
                    result = null;
                }
                return result;

				void documentSizeChanged(object sx, DependencyPropertyChangedEventArgs ex)
				{
					var size = (Size)ex.NewValue;
                    // A width of 0 means the document is not measured yet, so no initialization is
                    // done.
                    if (size.Width > 0)
					{
						var minSize = new Size(20, 20);
						// The target box is at least 1280 on each side: an 800x600 document gets a
						// 1280x1280 target.
						var finalSize = ImageUtils.TransformSize(size, new Size(Math.Max(1280, size.Width), Math.Max(1280, size.Height)), true);
					    that.Initialize(listBoxItem, size, minSize, finalSize, 0.4, async () =>
					    {
                            updateInnerInksVisibility();
                            if (inkPageElement.Browsable)
                            {
                                // When browsable, pending UI work runs at ContextIdle and a short
                                // delay follows before the element is checked for disposal.
                                await listBoxItem.Dispatcher.InvokeAsync(() => System.Windows.Forms.Application.DoEvents(), DispatcherPriority.ContextIdle);
                                await Task.Delay(20);
							    if (inkPageElement.IsDisposed)
                                    return;
                            }
                            // The two-way binding is set only after initialization, and it keeps
                            // Browsable in step between the element and the viewer.
                            var binding = new Binding("Browsable") { Source = inkPageElement, Mode = BindingMode.TwoWay };
                            BindingOperations.SetBinding(content, DocumentViewerControl.BrowsableProperty, binding);
                            tcs.TrySetResult(true);
                        });
					}
                }

                void isInScrollChanged(object sx, DependencyPropertyChangedEventArgs ex)
				{
					updateInnerInksVisibility();
				}
			}
            catch (Exception exc)
            {
                // The logger may be null, in which case the error is dropped and null is returned.
                var logger = ServiceLocator.Default.Resolve<DravoVo.Utils.ILogger>();
                logger?.Error(exc);
            }
            return null;
        }

        public override async Task<byte[]> GetImageDataAsync(InkPageElement inkPageElement)
		{
			// File path and index are read before Task.Run so the background work does not touch
			// the element. Pages are stored 1-based, so index 0 reads page1.png.
			var filePath = inkPageElement.FileUrl;
			var index = inkPageElement.CurrentIndex;
			return await Task.Run(() => FileUtils.ReadAllBytes(Path.Combine(MultiScaleImage.GetFolderTiles(filePath), $"page{index + 1}.png"))).ConfigureAwait(false);
        }

		public override async Task<EmailAttachment> GetEmailAttachmentAsync(InkPageElement inkPageElement)
		{
            try
            {
				if (inkPageElement.HasStrokes())
				{
                    string pdfFilePath;
                    // Non-PDF files are exported from the render.pdf kept in their tile folder.
                    if (FileUtils.IsPdf(inkPageElement.FileUrl))
                    {
                        pdfFilePath = inkPageElement.FileUrl;
                    }
                    else
                    {
                        var path = MultiScaleImage.GetFolderTiles(inkPageElement.FileUrl);
                        pdfFilePath = Path.Combine(path, $"render.pdf");
                    }
                    string filePath = await Task.Run(() =>
					{
						// GetTempFileName creates a file; appending ".pdf" gives a different path,
						// which is the one written.
						var renderPath = Path.GetTempFileName() + ".pdf";
						PdfReader oldFile = new PdfReader(pdfFilePath);
						// Page 1's rotated size sets the output page size and the ink scaling for
						// every page.
						Document newFile = new Document(oldFile.GetPageSizeWithRotation(1));
						float pageWidth;
						float pageHeight;
						{
							pageWidth = newFile.PageSize.Width;
							pageHeight = newFile.PageSize.Height;
						}
						using (var stream = new FileStream(renderPath, FileMode.Create))
						{
							PdfWriter writer = PdfWriter.GetInstance(newFile, stream);
							writer.SetPdfVersion(PdfWriter.PdfVersion16);
							newFile.Open();
							for (var i = 1; i <= oldFile.NumberOfPages; i++)
							{
								newFile.NewPage();
								// Normalizes negative rotations, for example -90 becomes 270; a
								// value outside the four cases below adds no page template.
								var rotation = (oldFile.GetPageRotation(i) + 360) % 360;
								var page = writer.GetImportedPage(oldFile, i);
								// Ink canvases are zero-based while PDF pages start at 1.
								var inkCanvas = inkPageElement.GetInkCanvas(i - 1);
								byte[] image = null;
								#region InkCanvas

								if (inkCanvas != null)
								{
									// The canvas must be read on its own dispatcher because this
									// code runs inside Task.Run. Scale fits the canvas into the
									// page: a 1224x1584 canvas on a 612x792 page gives 0.5.
									inkCanvas.Dispatcher.Invoke(() =>
									{
										if (inkCanvas.Strokes.Count > 0)
										{
											var size = new System.Windows.Size(inkCanvas.Width, inkCanvas.Height);
											var scale = Math.Min(pageWidth / size.Width, pageHeight / size.Height);
											image = ImageUtils.GetPngImage(inkCanvas, scale);
										}
									});
								}
								#endregion
								switch (rotation)
								{
									case 0:
										writer.DirectContent.AddTemplate(page, 0F, 0F);
										break;
									case 90:
										// The matrix rotates the imported page and shifts it up by
										// the rotated page height so it stays on the page.
										writer.DirectContent.AddTemplate(page, 0, -1f, 1.0F, 0, 0F, oldFile.GetPageSizeWithRotation(i).Height);
										break;
									case 180:
										writer.DirectContent.AddTemplate(page, -1f, 0, 0, -1f, oldFile.GetPageSizeWithRotation(i).Width, oldFile.GetPageSizeWithRotation(i).Height);
										break;
									case 270:
										writer.DirectContent.AddTemplate(page, 0, 1.0F, -1f, 0, oldFile.GetPageSizeWithRotation(i).Width, 0F);
										break;
								}
								if (image != null)
								{
									// The ink image is placed at the bottom-left origin, over the
									// page content.
									iTextSharp.text.Image gif = iTextSharp.text.Image.GetInstance(image);
									gif.SetAbsolutePosition(0, 0);
									writer.DirectContent.AddImage(gif);
								}
							}
							writer.Flush();
							newFile.Close();
							oldFile.Close();
							writer.Close();
						}
						return renderPath;
					});
                    // The extension is appended only when missing: "report.docx" becomes
                    // "report.docx.pdf".
                    var newFileName = inkPageElement.Name;
					if (!newFileName.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
						newFileName += ".pdf";
					return new EmailAttachment()
					{
						FileName = newFileName,
						FilePath = filePath,
					};
				}
				return new EmailAttachment()
				{
					FileName = inkPageElement.Name,
					FilePath = inkPageElement.FileUrl,
				};
			}
			catch (Exception exc)
            {
                var logger = ServiceLocator.Default.Resolve<DravoVo.Utils.ILogger>();
                logger?.Error(exc);
            }
            return null;
		}
	}
}
