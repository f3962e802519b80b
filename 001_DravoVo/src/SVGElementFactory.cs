/*
 * Builds and exports SVG page elements in an ink-page list. TryCreateContentAsync queues an
 * invisible SVG image into the item's "contentCnt" grid, then awaits a TaskCompletionSource that
 * the image's source-loaded, source-error or unloaded handlers settle. GetEmailAttachmentAsync
 * sends the SVG file unchanged when the page has no strokes. Otherwise it builds a one-page PDF on
 * a worker thread, rendering the SVG and the ink to PNG on the UI thread and stacking the ink
 * layer over the drawing.
 */
using DravoVo.Utils;
using System;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using iTextSharp.text;
using iTextSharp.text.pdf;
using SharpVectors.Converters;
using SharpVectors.Renderers.Wpf;

namespace DravoVo
{
    public class SVGElementFactory : FileElementFactoryBase
    {
        #region Properties

        public override bool CanDuplicate => true;

        public override bool CanDuplicateAsImage => false;

        public override bool CanOpen => true;

        public override bool CanSend => true;

        public override bool CanDrawOver => true;

        public override string[] AllowedExtensions => new[] { ".svg" };

        #endregion

        #region Methods

        /// <summary>
        /// Returns the SVG control only after a load with a positive width and Initialize's
        /// callback. It returns null for a disposed element, a source error, a zero width, an
        /// unload that comes first, or any logged exception.
        /// </summary>
        public override async Task<FrameworkElement> TryCreateContentAsync(ListBoxItem listBoxItem, Action onDataEdited = null)
        {
            TaskCompletionSource<bool> tcs = null;
            Grid container = null;
            SVGImageEx content = null;
            EventHandler sourceLoaded = null;
            EventHandler sourceError = null;

            try
            {
                var inkPageElement = listBoxItem.DataContext as InkPageElement;
                if (inkPageElement.IsDisposed)
                    return null;

                inkPageElement.IsTransparent = true;

                // Several handlers race to settle this task. TrySetResult lets only the first
                // count, and later calls do nothing rather than throw.
                tcs = new TaskCompletionSource<bool>();

                container = listBoxItem.FindRecursiveChildByName<Grid>("contentCnt", 1000);

                // The image starts fully transparent and ignores hit testing.
                content = new SVGImageEx
                {
                    Name = "content",
                    IsHitTestVisible = false,
                    Opacity = 0,
                    UriSource = inkPageElement.FileUrl.ToUri(null),
                    AutoSize = true
                };

                sourceError = new EventHandler((sx, ex) =>
                {
                    tcs.TrySetResult(false);
                });

                // SourceLoaded can fire before the control itself is loaded, so the size read and
                // Initialize wait for Loaded in that case.
                sourceLoaded = new EventHandler((sx, ex) =>
                {
                    Action loadedAction = new Action(() =>
                    {
                        var imgSize = new Size(content.ImageSize.Width, content.ImageSize.Height);

                        if (imgSize.Width > 0)
                        {
                            var maxSize = new Size(20, 20);

                            Action initAction = new Action(() =>
                            {
                                tcs.TrySetResult(true);
                            });

                            // The target bound is at least 1024 on each side. For a 500x300 image
                            // it is 1024x1024, and for 2000x300 it is 2000x1024. initAction is
                            // what completes the task with true.
                            this.Initialize(listBoxItem, imgSize, maxSize, ImageUtils.TransformSize(imgSize, new Size(Math.Max(1024, imgSize.Width), Math.Max(1024, imgSize.Height)), true), 0.4, initAction);
                        }
                        else
                        {
                            tcs.TrySetResult(false);
                        }
                    });

                    if (content.IsLoaded)
                        loadedAction();
                    else
                    {
                        content.Loaded += new RoutedEventHandler((s, e) =>
                        {
                            loadedAction();
                        });
                    }
                });

                // If the control unloads before loading finishes, the source handlers are detached
                // and the task resolves false, so the awaiting caller does not hang.
                var unloaded = new RoutedEventHandler((sx, ex) =>
                {
                    content.SourceLoaded -= sourceLoaded;
                    content.SourceError -= sourceError;

                    tcs.TrySetResult(false);
                });

                content.SourceLoaded += sourceLoaded;
                content.SourceError += sourceError;

                ControlExtensions.InsertRouteEventHandler(content, "Unloaded", unloaded, 0);

                // Adding to the grid is queued at Background priority, so every handler is already
                // attached before the control can enter the tree.
                listBoxItem.Dispatcher.InvokeAsync(new Action(() =>
                {
                    container.Children.Add(content);
                }), DispatcherPriority.Background);

                if (await tcs.Task)
                    return content;

                return null;
            }
            catch (Exception ex)
            {
                ServiceLocator.Default.Resolve<ILogger>()?.Error(ex);
            }

            return null;
        }

        /// <summary>
        /// Returns the original file when the page has no ink, or a temp PDF otherwise. On an
        /// exception it logs it and returns null.
        /// </summary>
        public override async Task<EmailAttachment> GetEmailAttachmentAsync(InkPageElement inkPageElement)
        {
            string imgFilePath = null;

            string createPdfFromImg()
            {
                byte[] image = null;
                InkCanvasEx inkCanvas = null;

                // GetTempFileName creates an empty file; the PDF goes to a second path with ".pdf"
                // appended to that name.
                string path = System.IO.Path.GetTempFileName() + ".pdf";

                var imgSize = inkPageElement.Size;

                // The page measures exactly the element's Size in PDF units.
                var document = new Document(new Rectangle((float)imgSize.Width, (float)imgSize.Height));

                using (FileStream fs = new FileStream(path, FileMode.Create))
                {
                    PdfWriter writer = PdfWriter.GetInstance(document, fs);
                    writer.SetPdfVersion(PdfWriter.PdfVersion16);
                    document.Open();

                    document.NewPage();

                    PdfContentByte cb = writer.DirectContent;

                    image = null;

                    // iTextSharp reads no SVG: the drawing is rendered on the UI thread to a PNG of
                    // the page's size, and that PNG is the background.
                    byte[] svgImage = null;

                    // Invoke blocks this worker thread until rendering ends, so svgImage is filled
                    // before GetInstance reads it.
                    Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        using (FileStream svgStream = File.OpenRead(imgFilePath))
                        using (FileSvgReader reader = new FileSvgReader(new WpfDrawingSettings { IgnoreRootViewbox = true, CultureInfo = new CultureInfo("en-US") }))
                        {
                            DrawingGroup drawing = reader.Read(svgStream);
                            DrawingVisual visual = new DrawingVisual();
                            using (DrawingContext context = visual.RenderOpen())
                                context.DrawImage(new DrawingImage(drawing), new Rect(0, 0, imgSize.Width, imgSize.Height));
                            // Pixel sizes round up, so a 300.2 x 200 page yields a 301 x 200
                            // bitmap at 96 dpi.
                            RenderTargetBitmap bitmap = new RenderTargetBitmap((int)Math.Ceiling(imgSize.Width), (int)Math.Ceiling(imgSize.Height), 96, 96, PixelFormats.Pbgra32);
                            bitmap.Render(visual);
                            svgImage = ImageUtils.BitmapSourceToByte(bitmap);
                        }
                    }));

                    iTextSharp.text.Image background = iTextSharp.text.Image.GetInstance(svgImage);
                    background.SetAbsolutePosition(0, 0);
                    cb.AddImage(background);

                    // Only ink canvas 0 is exported.
                    inkCanvas = (InkCanvasEx)inkPageElement.GetInkCanvas(0);
                    image = null;

                    if (inkCanvas != null)
                    {
                        inkCanvas.Dispatcher.Invoke(new Action(() =>
                        {
                            if (inkCanvas.Strokes.Count > 0)
                            {
                                Size inkCanvasSize = new Size(inkCanvas.Width, inkCanvas.Height);

                                // The smaller ratio keeps the ink's aspect ratio inside the page.
                                // For an 800x600 page and a 400x400 canvas it is min(2, 1.5) =
                                // 1.5.
                                double multiplier = Math.Min(imgSize.Width / inkCanvasSize.Width, imgSize.Height / inkCanvasSize.Height);

                                image = ImageUtils.GetPngImage(inkCanvas, multiplier);
                            }
                        }));
                    }

                    // image stays null when there is no canvas or no strokes, and the PDF then
                    // holds only the rendered SVG.
                    if (image != null)
                    {
                        iTextSharp.text.Image img = iTextSharp.text.Image.GetInstance(image);
                        img.SetAbsolutePosition(0, 0);
                        cb.AddImage(img);
                    }

                    // The file is finished only once the document closes inside the using block,
                    // before the path is returned.
                    writer.Flush();
                    document.Close();
                    writer.Close();
                }

                return path;
            }


            try
            {
                // Without strokes there is nothing to merge, so the SVG goes out under the
                // element's name.
                if (!inkPageElement.HasStrokes())
                {
                    return new EmailAttachment() { FileName = inkPageElement.Name, FilePath = inkPageElement.FileUrl };
                }

                // The local function reads imgFilePath, so it must be set before Task.Run starts
                // it.
                imgFilePath = inkPageElement.FileUrl;

                string path = await Task.Run(() => createPdfFromImg());

                string name = inkPageElement.Name;
                // For example, "plan.svg" becomes "plan.svg.pdf", while "Notes.PDF" is kept as it
                // is.
                if (!name.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
                    name = name + ".pdf";

                return new EmailAttachment() { FileName = name, FilePath = path };
            }
            catch(Exception ex)
            {
                ServiceLocator.Default.Resolve<ILogger>()?.Error(ex);
            }

            return null;
        }


        #endregion
    }
}
