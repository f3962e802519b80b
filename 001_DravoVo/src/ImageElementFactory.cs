/*
 * Supplies image-file elements for an ink-page list: capability flags, accepted extensions, an
 * async loader and email export. The loader puts a MultiScaleImageControl into the item's
 * "contentCnt" grid and routes every outcome into one TaskCompletionSource, so the first event to
 * settle it decides whether the control is returned. Email export sends the file unchanged when
 * there are no strokes; otherwise it builds a temporary one-page PDF with the image and a PNG
 * render of the ink. Both async methods log any exception and return null.
 */
using iTextSharp.text.exceptions;
using DravoVo.Utils;
using System;
using System.Linq;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Threading;
using System.Threading.Tasks;
using iTextSharp.text;
using iTextSharp.text.pdf;

namespace DravoVo
{
    public class ImageElementFactory : FileElementFactoryBase
    {
        public override bool CanDuplicate
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Unlike the other capability flags in this class, duplicating as an image is turned off.
        /// </summary>
        public override bool CanDuplicateAsImage
        {
            get
            {
                return false;
            }
        }

        public override bool CanOpen
        {
            get
            {
                return true;
            }
        }

        public override bool CanSend
        {
            get
            {
                return true;
            }
        }

        public override bool CanDrawOver
        {
            get
            {
                return true;
            }
        }

        public override string[] AllowedExtensions
        {
            get
            {
                // A new array is built on each read, so callers cannot change the list for others.
                return new[] { ".jpg", ".jpeg", ".gif", ".png", ".bmp", ".tif", ".tiff" };
            }
        }

        /// <summary>
        /// Resolves to null when the element is disposed, the path fails to load, the control
        /// unloads before a size arrives, or anything throws.
        /// </summary>
        public override async Task<FrameworkElement> TryCreateContentAsync(ListBoxItem listBoxItem, Action onDataEdited = null)
        {
            try
            {
                return await new Func<Task<FrameworkElement>>(async () =>
                {
                    // If DataContext is not an InkPageElement, the next line throws and the outer
                    // catch turns that into null.
                    var inkPageElement = listBoxItem.DataContext as InkPageElement;

                    if (inkPageElement.IsDisposed)
                        return null;

                    // A null Extension gives a null key that matches neither entry; this line only
                    // ever sets the flag, never clears it.
                    if (new[] { ".png", ".gif" }.Contains(inkPageElement.Extension?.ToLower()))
                        inkPageElement.IsTransparent = true;

                    MultiScaleImageControl content = null;

                    var tcs = new TaskCompletionSource<bool>();

                    // When Source is already set, the task is left pending so the size event can
                    // finish it; otherwise the load counts as a failure.
                    RoutedEventHandler pathLoaded = (s, e) =>
                    {
                        if (content?.Source != null)
                            return;

                        tcs.TrySetResult(false);
                    };
                    RoutedEventHandler pathError = (s, e) =>
                    {
                        tcs.TrySetResult(false);
                    };

                    DependencyPropertyChangedEventHandler imageSizeChanged = (s, e) =>
                    {
                        var imageSize = (Size)e.NewValue;

                        // A zero or negative width is ignored, leaving the task pending until a
                        // later size change.
                        if (imageSize.Width <= 0)
                            return;

                        // Each side is at least 1024: an 800x600 image gives 1024x1024, while
                        // 2000x500 gives 2000x1024.
                        var viewportSizeAtt = new Size(Math.Max(1024, imageSize.Width), Math.Max(1024, imageSize.Height));

                        var size = new Size(20, 20);
                        var viewportSize = ImageUtils.TransformSize(imageSize, viewportSizeAtt, true);

                        // The task becomes true only when Initialize invokes this callback.
                        Initialize(listBoxItem, imageSize, size, viewportSize, 0.4, () => tcs.TrySetResult(true));
                    };

                    Grid container = null;

                    container = listBoxItem.FindRecursiveChildByName<Grid>("contentCnt");

                    content = new MultiScaleImageControl
                    {
                        Name = "content",
                        Path = inkPageElement.FileUrl,
                        Stretch = StretchMode.Fill,
                    };
                    // The control starts fully transparent; nothing in this method raises the
                    // opacity.
                    content.Opacity = 0;

                    content.PathLoaded += pathLoaded;
                    content.PathError += pathError;
                    content.ImageSizeChanged += imageSizeChanged;

                    // Unloading detaches all three handlers and settles the task as false, so the
                    // await below cannot hang on a removed control.
                    content.InsertRouteEventHandler("Unloaded", (sx, ex) =>
                    {
                        content.PathLoaded -= pathLoaded;
                        content.PathError -= pathError;
                        content.ImageSizeChanged -= imageSizeChanged;

                        tcs.TrySetResult(false);
                    });

                    // The add is queued at Background priority and not awaited; the handlers are
                    // attached beforehand so no event is missed.
                    listBoxItem.Dispatcher.InvokeAsync(() => container.Children.Add(content), DispatcherPriority.Background);

                    // TrySetResult lets only the first outcome count; later events are ignored.
                    if (!await tcs.Task)
                        return null;

                    return content;
                }).Invoke();
            }
            catch (Exception ex)
            {
                ServiceLocator.Default.Resolve<ILogger>()?.Error(ex);
                return null;
            }
        }

        public override async Task<EmailAttachment> GetEmailAttachmentAsync(InkPageElement inkPageElement)
        {
            try
            {
                return await new Func<Task<EmailAttachment>>(async() =>
                {
                    if (inkPageElement.HasStrokes())
                    {
                        var imgFilePath = inkPageElement.FileUrl;

                        string CreatePdf()
                        {
                            // The PDF path is a fresh temporary name with ".pdf" appended.
                            var pdfFilePath = Path.GetTempFileName() + ".pdf";

                            var imgSize = inkPageElement.Size;

                            // The page size in points equals the element's Size.
                            var doc = new iTextSharp.text.Document(new Rectangle((float)imgSize.Width, (float)imgSize.Height));

                            iTextSharp.text.Image img = null, img2 = null;
                            InkCanvasEx inkCanvas = null;
                            byte[] image = null;

                            using (var fs = new FileStream(pdfFilePath, FileMode.Create))
                            using (var wr = PdfWriter.GetInstance(doc, fs))
                            {
                                wr.SetPdfVersion(PdfWriter.PdfVersion16);
                                doc.Open();
                                doc.NewPage();
                                var pdfContentByte = wr.DirectContent;

                                inkCanvas = inkPageElement.GetInkCanvas(0);
                                if (inkCanvas != null)
                                {
                                    // CreatePdf runs on a pool thread through Task.Run, so the
                                    // canvas is read synchronously on its own dispatcher.
                                    inkCanvas.Dispatcher.Invoke(() =>
                                    {
                                        if (inkCanvas.Strokes.Count > 0)
                                        {
                                            Size size = new Size(inkCanvas.Width, inkCanvas.Height);
                                            // The ink is scaled to fit the image: a 1600x1200
                                            // image over an 800x800 canvas gives min(2, 1.5) =
                                            // 1.5.
                                            double ratio = Math.Min(imgSize.Width / size.Width, imgSize.Height / size.Height);

                                            image = ImageUtils.GetPngImage(inkCanvas, ratio);

                                        }
                                    });
                                }

                                if (image != null)
                                {
                                    img2 = iTextSharp.text.Image.GetInstance(image);
                                    img2.SetAbsolutePosition(0, 0);
                                }

                                // Both images sit at the page origin, and the photo is added
                                // before the ink so strokes draw on top of it.
                                img = iTextSharp.text.Image.GetInstance(imgFilePath);
                                img.SetAbsolutePosition(0, 0);

                                pdfContentByte.AddImage(img);
                                if (img2 != null)
                                    pdfContentByte.AddImage(img2);

                                // Flushing and closing inside the using blocks finishes the
                                // document before the writer and stream are disposed.
                                wr.Flush();
                                doc.Close();
                            }

                            return pdfFilePath;
                        }

                        var pdfPath = await Task.Run(CreatePdf);

                        // A ".pdf" suffix is added unless one is already present in any case, so
                        // "photo.jpg" becomes "photo.jpg.pdf".
                        var pdfName = inkPageElement.Name.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) ?
                            inkPageElement.Name
                            : inkPageElement.Name + ".pdf";

                        return new EmailAttachment()
                        {
                            FileName = pdfName,
                            FilePath = pdfPath
                        };
                    }
                    else
                    {
                        // Without strokes, the original file is attached under the element's name.
                        return new EmailAttachment
                        {
                            FileName = inkPageElement.Name,
                            FilePath = inkPageElement.FileUrl
                        };
                    }
                }).Invoke();
            }
            catch (Exception ex)
            {
                // Failures are logged, and callers receive null instead of an exception.
                ServiceLocator.Default.Resolve<ILogger>()?.Error(ex);
                return null;
            }
        }
    }
}
