/*
 * Builds a video control for a list box item whose DataContext is an InkPageElement, and returns
 * it only once the media has opened and Initialize has reported back. The control is added to the
 * item's "contentCnt" grid at Background dispatcher priority while the method awaits a
 * TaskCompletionSource. That source completes true from the Initialize callback, or false when the
 * media fails or the control is unloaded. The method also sets initializeTools, which puts a
 * "VideoBar" templated control into a popup's "CustomBar" host and leaves a removeTools action
 * that undoes it. Exceptions are logged and give null.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using DravoVo.Utils;

namespace DravoVo
{
    public class VideoElementFactory : FileElementFactoryBase
    {
        public override bool CanDuplicate => true;
        public override bool CanDuplicateAsImage => true;
        public override bool CanOpen => true;
        public override bool CanSend => true;
        public override bool CanDrawOver => true;
        public override string[] AllowedExtensions => new string[] { ".avi", ".mov", ".asf", ".wmv", ".flv", ".f4v", ".mp4", ".m4v", ".mp4v", ".3gp", ".3g2", ".mpg2", ".mpg", ".mpeg" };

        public override async Task<FrameworkElement> TryCreateContentAsync(ListBoxItem listBoxItem, Action onDataEdited = null)
        {
            FrameworkElement result = null;

            try
            {
                var data = listBoxItem.DataContext as InkPageElement;
                if (data.IsDisposed)
                    return null;

                // The first result set decides the outcome, because TrySetResult ignores any later
                // call and each handler also checks IsCompleted.
                var tcs = new TaskCompletionSource<bool>();
                var container = listBoxItem.FindRecursiveChildByName<Grid>("contentCnt", 1000);
                // MediaOpened can be raised more than once, and this flag makes sure Initialize
                // runs only on the first one.
                var contentLoaded = false;
                // Stays null until a popup has received the video bar, which is why the unload and
                // close handlers check it before calling it.
                Action removeTools = null;

                var content = new VideoControl()
                {
                    Name = "content",
                    Opacity = 0,
                    Stretch = Stretch.UniformToFill,
                    Source = new Uri(data.FileUrl)
                };

                var mediaFailed = new EventHandler<ExceptionRoutedEventArgs>((sx, ex) =>
                {
                    if (tcs.Task.IsCompleted)
                        return;
                    tcs.TrySetResult(false);
                });

                var mediaOpened = new RoutedEventHandler((sx, ex) =>
                {
                    if (!contentLoaded)
                    {
                        contentLoaded = true;
                        var size = new Size(content.NaturalVideoWidth, content.NaturalVideoHeight);
                        // Each side of the target box is at least 1024, so a 640x480 video gets
                        // 1024x1024 and a 1920x1080 video gets 1920x1080.
                        var dispSize = ImageUtils.TransformSize(size, new Size(Math.Max(1024, size.Width), Math.Max(1024, size.Height)), true);
                        Initialize(listBoxItem, size, new Size(20, 20), dispSize, 0.4, () =>
                        {
                            if (tcs.Task.IsCompleted)
                                return;
                            tcs.TrySetResult(true);
                        });
                    }
                });

                // Detaches both media handlers, drops the popup tool setup, removes any bar
                // already shown, and resolves the await as failed if it is still pending.
                var unloaded = new RoutedEventHandler((sx, ex) =>
                {
                    content.MediaOpened -= mediaOpened;
                    content.MediaFailed -= mediaFailed;

                    // Clearing this means a popup opened after unload gets no bar bound to this
                    // removed control.
                    initializeTools = null;

                    if (removeTools != null)
                        removeTools.Invoke();

                    tcs.TrySetResult(false);
                });

                // Receives the popup that should show the video controls and returns early for a
                // null or disposed popup.
                initializeTools = (popupElement) =>
                {
                    if (popupElement == null || popupElement.IsDisposed())
                        return;

                    // Clears the bar when the popup closes, whether or not unload has already
                    // removed it.
                    var closed = new EventHandler((sx, ex) =>
                    {
                        if (removeTools == null)
                            return;
                        removeTools.Invoke();
                    });
                    popupElement.Closed += closed;

                    var customButtons = popupElement.FindRecursiveChildByName<ContentControl>("CustomBar", 1000);

                    var buttons = new Control()
                    {
                        Template = popupElement.TryFindResource("VideoBar") as ControlTemplate,
                        HorizontalAlignment = HorizontalAlignment.Stretch,
                        VerticalAlignment = VerticalAlignment.Center,
                        DataContext = content,
                        Background = Brushes.Transparent
                    };

                    customButtons.Content = buttons;

                    // Undoes both setup steps, unsubscribing from Closed and emptying the bar
                    // host.
                    removeTools = () =>
                    {
                        popupElement.Closed -= closed;
                        customButtons.Content = null;
                    };
                };

                content.MediaOpened += mediaOpened;
                content.MediaFailed += mediaFailed;

                content.InsertRouteEventHandler(nameof(content.Unloaded), unloaded, 0);

                // Adding the control to the grid is only queued, not awaited, and MediaOpened or
                // MediaFailed follows after the control is in the tree.
                listBoxItem.Dispatcher.InvokeAsync(() =>
                {
                    container.Children.Add(content);
                }, DispatcherPriority.Background);

                var loaded = await tcs.Task;

                // A failed load or an unload before initialization returns null, so no unready
                // control is handed out.
                result = loaded ? content : null;
            }
            catch (Exception ex)
            {
                // The logger is looked up only on failure, and a missing one means the exception
                // is dropped silently.
                var videoFactoryLogger = ServiceLocator.Default.Resolve<ILogger>();
                if (videoFactoryLogger != null)
                {
                    videoFactoryLogger.Error(ex);
                }
                result = null;
            }

            return result;
        }
    }
}
