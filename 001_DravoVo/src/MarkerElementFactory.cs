/*
 * Builds and exports ".marker" page elements, which are colored note controls whose background
 * color is kept in the element's JSON state. TryCreateContentAsync first works out a size, then
 * sets up the item through the base Initialize. It links the control and the InkPageElement in
 * both directions and waits until the control has either loaded or unloaded. GetBackgroundFromJson
 * and SetBackgroundToJson convert between the brush and a JSON object with one Background
 * property. GetEmailAttachmentAsync writes a one-page PDF on a worker thread, filling it with the
 * background color and drawing the ink on top.
 */
using Newtonsoft.Json;
using DravoVo.Utils;
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using Size = System.Windows.Size;
using Task = System.Threading.Tasks.Task;

namespace DravoVo
{
    public class MarkerElementFactory : FileElementFactoryBase
    {
        /// <summary>
        /// A marker can be duplicated as another marker but not as an image, and it cannot be
        /// opened.
        /// </summary>
        public override bool CanDuplicate => true;
        public override bool CanDuplicateAsImage => false;
        public override bool CanOpen => false;
        public override bool CanSend => true;
        public override bool CanDrawOver => true;
        public override string[] AllowedExtensions => new string[] { ".marker" };

        public override async Task<FrameworkElement> TryCreateContentAsync(ListBoxItem listBoxItem, Action onDataEdited = null)
        {
            MarkerControl content = null;
            try
            {
                var contentCnt = listBoxItem.FindRecursiveChildByName<Grid>("contentCnt", 1000);
                var inkPageElement = listBoxItem.DataContext as InkPageElement;

                // A disposed element yields null before any UI is built, because content is still
                // null here.
                if (inkPageElement.IsDisposed)
                    return content;

                var size = inkPageElement.Size;
                // The negated test also catches NaN sizes, since comparisons with NaN are false;
                // these fall back to the size stored in the element's data.
                if (!(size.Width > 0 && size.Height > 0))
                {
                    size = await GetSizeAsync(inkPageElement);
                    // The element can be disposed while GetSizeAsync is awaited, so it is checked
                    // again.
                    if (inkPageElement.IsDisposed)
                        return content;
                }
                var min = new Size(20, 20);
                var max = ImageUtils.TransformSize(size, new Size(1920, 1920), true);

                // Content
                content = new MarkerControl()
                {
                    Name = "content",
                    Background = GetBackgroundFromJson(inkPageElement.State)
                };

                // A user color change is written back to the element state as JSON. The cast
                // expects the new background to be a SolidColorBrush.
                DependencyPropertyChangedEventHandler backgroundChanged = (sx, ex) =>
                {
                    var markerStr = SetBackgroundToJson((SolidColorBrush)ex.NewValue);
                    inkPageElement.SetState(markerStr);
                };

                // The handler is detached while the state is applied; otherwise setting Background
                // would raise BackgroundChanged and write the same state straight back through
                // SetState.
                EventHandler<bool> updateState = (sx, updated) =>
                {
                    content.BackgroundChanged -= backgroundChanged;
                    content.Background = GetBackgroundFromJson(inkPageElement.State);
                    content.BackgroundChanged += backgroundChanged;
                };

                // Set only once the tools popup has been initialized; it is run when the popup
                // closes or when the control unloads.
                Action removeTools = null;
                Action initializeContent = () =>
                {
                    // A two-way binding, so Browsable changes on the control and on the element
                    // reach each other.
                    var binding = new Binding("Browsable");
                    binding.Source = inkPageElement;
                    binding.Mode = BindingMode.TwoWay;
                    BindingOperations.SetBinding(content, MarkerControl.BrowsableProperty, binding);
                };
                Initialize(listBoxItem, size, min, max, 0, initializeContent);

                // Stored in the inherited initializeTools so the tools popup gets a background
                // button whose DataContext is this control.
                initializeTools = (popupElement) =>
                {
                    // Close event
                    EventHandler closed = null;
                    if (popupElement == null || ControlExtensions.IsDisposed(popupElement))
                        return;
                    popupElement.Closed += closed = (sx, ex) =>
                    {
                        removeTools?.Invoke();
                    };

                    var speedButtons = popupElement.FindRecursiveChildByName<ContentControl>("CustomButtons", 1000);

                    Style buttonStyle = popupElement.TryFindResource("BackgroundButtonStyle") as Style;
                    var customButtons = new ButtonEx()
                    {
                        Style = buttonStyle,
                        DataContext = content
                    };
                    speedButtons.Content = customButtons;
                    // Undoes what the popup setup did: it drops the Closed handler and clears the
                    // injected button.
                    removeTools = () =>
                    {
                        popupElement.Closed -= closed;
                        speedButtons.Content = null;
                    };
                };


                // Tools Flyout events
                var tcs = new TaskCompletionSource<bool>();
                // Completes with true on Loaded, or with false on Unloaded. TrySetResult keeps
                // only the first outcome.
                RoutedEventHandler controlLoaded = (sx, ex) =>
                {
                    tcs.TrySetResult(true);
                };

                // Teardown removes every handler attached below and clears initializeTools, so
                // neither the element nor the popup keeps referencing this control.
                RoutedEventHandler onUnloaded = (sx, ex) =>
                {
                    content.Loaded -= controlLoaded;
                    content.BackgroundChanged -= backgroundChanged;
                    inkPageElement.StateChanged -= updateState;
                    initializeTools = null;
                    removeTools?.Invoke();
                    tcs.TrySetResult(false);
                };
                inkPageElement.StateChanged += updateState;
                content.Loaded += controlLoaded;
                content.BackgroundChanged += backgroundChanged;
                content.InsertRouteEventHandler("Unloaded", onUnloaded, 0);
                // The control is added at Background dispatcher priority. The method then waits on
                // tcs rather than returning at once.
                listBoxItem.Dispatcher.InvokeAsync(() => contentCnt.Children.Add(content), System.Windows.Threading.DispatcherPriority.Background);
                var result = await tcs.Task;

                // A control that unloads before it loads gives the caller null.
                return result ? content : null;
            }
            catch (Exception ex)
            {
                // Any failure is logged and results in no content.
                ServiceLocator.Default.Resolve<ILogger>()?.Error(ex);
                return null;
            }
        }

        private async Task<Size> GetSizeAsync(InkPageElement inkPageElement)
        {
            var bytes = await inkPageElement.GetDataAsync();
            var sizeStr = bytes != null ? Encoding.UTF8.GetString(bytes) : string.Empty;
            // Null data becomes an empty string, and 600 by 600 is passed as the fallback size.
            return Converter.ToSize(sizeStr, new Size(600, 600));
        }

        private SolidColorBrush GetBackgroundFromJson(string json)
        {
            // Null or empty state, and malformed JSON caught below, both give the LightYellow
            // default.
            if (string.IsNullOrEmpty(json))
                return Brushes.LightYellow;

            try
            {
                var background = new { Background = string.Empty };
                var anon = JsonConvert.DeserializeAnonymousType(json, background);
                // JSON that deserializes to null, such as "null", returns a null brush rather than
                // the default.
                return anon != null ? Converter.ToColorBrush(anon.Background) : null;
            }
            catch
            {
                return Brushes.LightYellow;
            }
        }

        private string SetBackgroundToJson(SolidColorBrush foreground)
        {
            // SolidColorBrush.ToString gives "#AARRGGBB", so LightYellow is stored as
            // {"Background":"#FFFFFFE0"}.
            var foregroundStr = new { Background = foreground.ToString() };
            return JsonConvert.SerializeObject(foregroundStr);
        }

        public override async Task<EmailAttachment> GetEmailAttachmentAsync(InkPageElement inkPageElement)
        {
            try
            {
                Size markerSize;

                var getPdf = new Func<string>(() =>
                {
                    // GetTempFileName creates its own empty file; appending ".pdf" gives a
                    // separate path that the PDF is written to.
                    var filePath = Path.GetTempFileName() + ".pdf";

                    markerSize = inkPageElement.Size;

                    iTextSharp.text.Document document;
                    // The page size equals the marker size, with one PDF unit per WPF unit.
                    document = new iTextSharp.text.Document(new iTextSharp.text.Rectangle((float)markerSize.Width, (float)markerSize.Height));

                    using (var stream = new FileStream(filePath, FileMode.Create))
                    {
                        var writer = iTextSharp.text.pdf.PdfWriter.GetInstance(document, stream);
                        writer.SetPdfVersion(iTextSharp.text.pdf.PdfWriter.PdfVersion16);

                        document.Open();
                        document.NewPage();

                        var foreground = GetBackgroundFromJson(inkPageElement.State);
                        // Only RGB is copied, so the alpha of the background is ignored.
                        var color = new iTextSharp.text.BaseColor(foreground.Color.R, foreground.Color.G, foreground.Color.B);

                        var cb = writer.DirectContent;
                        cb.SetColorFill(color);
                        cb.Rectangle(0, 0, (float)markerSize.Width, (float)markerSize.Height);
                        cb.Fill();

                        InkCanvasEx inkCanvas = null;
                        byte[] image = null;

                        inkCanvas = inkPageElement.GetInkCanvas(0);

                        // getPdf runs on the thread pool, so the ink canvas, a UI object, is read
                        // on its own dispatcher. A null canvas or one with no strokes leaves image
                        // null.
                        inkCanvas?.Dispatcher.Invoke(() =>
                        {
                            if (inkCanvas?.Strokes.Count > 0)
                            {
                                var size = new Size(inkCanvas.Width, inkCanvas.Height);
                                // The scale fits the canvas inside the marker. For example, a
                                // 400x300 canvas and a 200x200 marker give min(0.5, 0.667) = 0.5.
                                var scale = Math.Min(markerSize.Width / size.Width, markerSize.Height / size.Height);
                                image = ImageUtils.GetPngImage(inkCanvas, scale);
                            }
                        });

                        if (image != null)
                        {
                            var img = iTextSharp.text.Image.GetInstance(image);
                            // The image is fitted to the page and anchored at the PDF origin, the
                            // bottom-left corner, over the filled background.
                            img.ScaleToFit((float)document.PageSize.Width, document.PageSize.Height);
                            img.SetAbsolutePosition(0, 0);
                            cb.AddImage(img);
                        }

                        writer.Flush();
                        document.Close();

                        writer.Close();
                    }

                    return filePath;
                });

                var _ = inkPageElement.FileUrl;
                // The PDF is built off the UI thread, and the await returns the temp file path.
                var path = await Task.Run(getPdf);

                return new EmailAttachment()
                {
                    FileName = Path.GetFileNameWithoutExtension(inkPageElement.Name) + ".pdf",
                    FilePath = path
                };
            }
            catch (Exception ex)
            {
                // Errors are logged and the method falls through to return null.
                ServiceLocator.Default.Resolve<ILogger>()?.Error(ex);
            }
            return null;
        }
    }
}
