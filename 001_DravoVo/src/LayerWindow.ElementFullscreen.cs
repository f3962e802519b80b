using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Runtime;
using System.Runtime.ExceptionServices;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Services;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Input.StylusPlugIns;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DravoVo.Utils;
using System.Runtime.CompilerServices;
using Artefact.Animation;
using System.Windows.Media.Animation;
using DravoVo;
using JsonObject = SOLRITRA.Core.Entities.JsonObject;

namespace DravoVo
{
    public partial class LayerWindow
    {
#region Page Elements
        [MethodImpl(MethodImplOptions.NoInlining)]
        private ElementState ToElementState(InkPageElement inkPageElement)
        {
            if (inkPageElement == null)
                return null;

            // The container size is sent with the transform so receivers can rescale positions to
            // their own canvas size.
            var elementState = new ElementState
            {
                ContainerSize = drawContainer.GetRenderSize(),
                ManipulationData = inkPageElement.ManipulationData,
                ZIndex = inkPageElement.ZIndex,
                Size = inkPageElement.Size,
                State = inkPageElement.State,
                CurrentIndex = inkPageElement.CurrentIndex,
                InFullscreen = (inkPageElement.InFullscreen)
            };
            return elementState;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void InkPage_PageElementUpdated(object sender, EventArgs e)
        {
            var inkPageElement = sender as InkPageElement;
            if (inkPageElement == null)
                return;

            if (!IsWhiteboard)
                return;
                
            // Elements that are not laid out yet (width zero or less) are not broadcast, so peers
            // never receive an empty size.
            if (inkPageElement.Size.Width <= 0)
                return;

            var elementState = ToElementState(inkPageElement);
            Messenger.Default.Notify("AppUpdatePageElement", CurrentWhiteboardPageKey, inkPageElement.Key, elementState);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void BrowseToFullScreen(InkPageElement inkPageElement, bool intUpdated, double delay = 0.6)
        {
            try
            {  
                if (inkPageElement == null)
                    return;

                if (!IsWhiteboard) // Not in fullscreen on Viewers
                    return;

                ListBoxItem listBoxItem = null;
                // Only the ListBoxItem whose DataContext is this exact element is animated; if
                // none is realized in the list, nothing changes and no handler is attached.
                var screenElements = pageElements.GetListBoxItems();
                screenElements?.ForEach(i =>
                {
                    if (i.DataContext == inkPageElement)
                        listBoxItem = i;
                });

                if (listBoxItem == null)
                    return;

                SelectedPageElement = inkPageElement;
                StopCurrentDrawing();

                listBoxItem.SwapToFront();
                var startMatrix = listBoxItem.RenderTransform.Value;

                var contentCnt = listBoxItem.FindRecursiveChildByName<Grid>("contentCnt", 1000);

                const int border = 1;
                var bottomMargin = buttonsBar.ActualHeight + buttonsBar.Margin.Bottom; 
                // A one-pixel border on every side, and the button bar height plus its bottom
                // margin, are taken from the available area so the fullscreen item does not cover
                // the bar.
                var containerSize = new Size(drawContainer.ActualWidth - border * 2, drawContainer.ActualHeight - bottomMargin - border * 2);
                var contentSize = new Size(contentCnt.ActualWidth, contentCnt.ActualHeight);
                Size screenSize = ImageUtils.TransformSize(contentSize, containerSize, true);
                // The smaller of the two axis ratios fits the content inside the container. For
                // example, 400x300 content in a 1198x698 area scales by about 2.33 to roughly
                // 931x698 and is centered horizontally.
                var ratio = Math.Min(screenSize.Width / contentSize.Width, screenSize.Height / contentSize.Height);
                Matrix matrix = new Matrix();
                matrix.ScaleAt(ratio, ratio, 0, 0);
                matrix.Translate(border + (containerSize.Width - screenSize.Width) / 2, border + (containerSize.Height - screenSize.Height) / 2);
                // When the item already sits at the fullscreen matrix, the matrix saved in Tag on
                // the earlier call is kept as the start, so the restore point is not overwritten
                // by the fullscreen matrix, and the delay drops to zero.
                if (object.Equals(startMatrix.Decompose2D(), matrix.Decompose2D()) && inkPageElement.Tag is Matrix)
                {
                    startMatrix = (Matrix)inkPageElement.Tag;
                    delay = 0;
                }

                // The pre-animation matrix is kept on the element so a later call can recover
                // where the item came from.
                inkPageElement.Tag = startMatrix;
                EventHandler<bool> inFullscreenChanged = null;
                fullScreenOverlay.Visibility = Visibility.Visible;
                // The overlay is made visible but fully transparent here; the start action only
                // sets Visibility again and never raises Opacity.
                fullScreenOverlay.Opacity = 0;

                // Runs when the animation completes or is cancelled, and resets every other item
                // to z-index 0 so the animated item stays on top.
                Action stopAction = () =>
                {
                    if (screenElements == null)
                        return;

                    screenElements.ForEach(i =>
                    {
                        if (i != listBoxItem)
                            Panel.SetZIndex(i, 0);
                    });
                };

                Action start = () =>
                {
                    fullScreenOverlay.Visibility = Visibility.Visible;
                };

                // Hit testing stays off and the item is marked as in manipulation for the whole
                // animation, so touch input cannot fight the matrix animation. Hit testing is
                // turned back on only when fullscreen is left.
                listBoxItem.IsHitTestVisible = false;
                listBoxItem.SetValue(ManipulationUtils.IsInManipulationPropertyKey, true);
                ArtefactAnimator.AddEase(listBoxItem.RenderTransform, MatrixTransform.MatrixProperty, matrix, delay, AnimationTransitions.SineEaseOut, 0).OnCompleteOrCancel(start, stopAction);

                // Only the transition out of fullscreen is handled; entering fullscreen returns
                // early. The handler is added on every call and never removed here.
                inFullscreenChanged = (s, inFullscreen) =>
                {
                    try
                    {
                        if (inFullscreen)
                            return;

                        fullScreenOverlay.Opacity = 0;
                        if (listBoxItem == null)
                            return;

                        // With too many items, the z-index becomes a problem. We have to wait for the screenElements to be cleared.
                        Dispatcher.BeginInvoke((Action)(() =>
                        {
                            try
                            {
                                screenElements?.ForEach(i =>
                                {
                                    // Each item's z-index comes back from its element's stored
                                    // ZIndex through the item style's binding, and the Tag is then cleared.
                                    i.ClearValue(Panel.ZIndexProperty);
                                    i.ClearValue(FrameworkElement.TagProperty);
                                });
                                // Nulling the list makes a second exit notification a no-op and
                                // also makes stopAction skip its reset.
                                screenElements = null;
                            }
                            catch { }
                        }));
                        listBoxItem.IsHitTestVisible = true;
                    }
                    catch { }
                };

                inkPageElement.InFullscreenChanged += inFullscreenChanged;
            }
            catch { }
        }

#if OTHER_VERSION // rests on LayerWindow.StartContentStaTask, which exists nowhere (README)
        [MethodImpl(MethodImplOptions.NoInlining)]
        async Task CreateContentAsync(ListBoxItem listBoxItem)
        {
            // The delay and the yield let the current layout pass finish before the capture runs.
            await Task.Delay(1);
            await Task.Yield();

            await DravoVo.LayerWindow.StartContentStaTask(() =>
            {
                // The content control is hidden during the capture and shown again afterwards. The
                // capture only happens when the host app is visible.
                ContentControl refSnapContentControl = listBoxItem.Content as ContentControl;
                if (refSnapContentControl != null)
                    refSnapContentControl.Visibility = Visibility.Collapsed;
                if (listBoxItem.DataContext is InkPageElement inkPageElement && DravoVo.Utils.ApplicationManager.Default.IsHostAppVisible)
                    CaptureDirect2D(inkPageElement.Size, listBoxItem.RenderTransform.Value.Decompose2D().Scale);
                if (refSnapContentControl != null)
                        refSnapContentControl.Visibility = Visibility.Visible;
            });
        }
#endif

#if OTHER_VERSION // rests on FocusTo, which exists nowhere (README)
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Element_PreviewTouchDown(object sender, TouchEventArgs e)
        {
            InkPageElement selectedElement;
            var element = sender as FrameworkElement;
            ListBoxItem listBoxItem;
            if (element == null)
            {
                selectedElement = null;
                listBoxItem = null;
            }
            else
            {
                selectedElement = element.DataContext as InkPageElement;
                listBoxItem = element.FindRecursiveParent<ListBoxItem>(null, 20, true);
            }

            // Touching the already selected element does nothing, so focus is not moved again.
            if (SelectedPageElement == selectedElement)
                return;

            SelectedPageElement = selectedElement;

            if (listBoxItem == null)
                return;

            listBoxItem.Focus();
            FocusTo(listBoxItem);
        }
#endif

#if OTHER_VERSION // rests on ErrorContent, which exists nowhere (README)
        [MethodImpl(MethodImplOptions.NoInlining)]
        async void AddError(ListBoxItem listBoxItem, string templateName = "ErrorMessage")
        {
            listBoxItem.DataContext = new ErrorContent
            {
                MessageError = this.TryFindResource(templateName) as DataTemplate
            };
        }
#endif
#endregion
#region Start Crop
        [MethodImpl(MethodImplOptions.NoInlining)]
        // The toolbar's files button opens the file manager.
        private void OpenFileManager_Click(object sender, RoutedEventArgs e) => OpenFileManager();

        private void OpenFileManager()
        {
            try
            {
                // The button stays disabled until the popup closes. The handler unsubscribes
                // itself on close, so repeated opens do not stack handlers. The catch re-enables
                // the button if setup fails.
                filesButton.IsHitTestVisible = false;
                var center = filesButton.GetBounds(mainGrid).Center();

                var fm = new FileManager();
                fm.IsDragOutEnabled = true;
#if OTHER_VERSION // another version's page list in the file manager: ChangePage, HoldPages, ignoreAppKeyDownCount and postInputAction exist nowhere (README)
                fm.DragItemStarting += (sender, args) =>
                {
                    if (args == null)
                        return;

                    ChangePage(args.Item, noScroll: false);
                    // Picking a page switches to it directly and cancels the drag.
                    args.Cancel = true;
                };
                fm.DragEnd += (sender, args) =>
                {
                    // The count must be back at zero when a drag ends; a second drag end before
                    // the reset runs trips the debug assertion.
                    if (++ignoreAppKeyDownCount > 1)
                        System.Diagnostics.Debug.Fail("Key event count mismatch");

                    postInputAction = () => ignoreAppKeyDownCount = 0;
                };
#endif
                fm.DragItemsOut += (sender, args) =>
                {
                    if (args == null)
                        return;

                    // The files dragged out of the file manager go onto the page.
                    foreach (var file in args.Items.OfType<FileManagerFile>())
                        Messenger.Default.Notify("AppWhiteboardAddElementFromPath", file.FullPath, null);
#if OTHER_VERSION // another version's page list in the file manager: HoldPages and ToListBoxItems exist nowhere (README)
                    HoldPages(args.Items.ToListBoxItems());
#endif
                };

                fmngCnt.Child = fm;

                menuFiles.ShowAtPoint(new Point(center.X, center.Y - 42), PopupPosition.CenterTop);

                DependencyPropertyChangedEventHandler visibilityChanged = null;
                visibilityChanged = (s, ev) =>
                {
                    if (menuFiles.IsVisible)
                        return;

                    menuFiles.IsVisibleChanged -= visibilityChanged;
                    filesButton.IsHitTestVisible = true;
                };
                menuFiles.IsVisibleChanged += visibilityChanged;
            }
            catch
            {
                filesButton.IsHitTestVisible = true;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void StartCrop(InkCanvasEx refInkCanvas, IEnumerable<Point> lassoPoints, bool checkOthersIfEmpty = true)
        {
            if (!LassoActive)
                return;

            try
            {
                if (DravoVo.Utils.ApplicationManager.Default.CurrentMeeting?.CanWrite == false)
                    return;

                SelectedPageElement = null;
                selectionGeometry.Segments.Clear();
                cropOverlay.Tag = null;

                var transform = cropOverlay.TransformToVisual(refInkCanvas);
                var points = lassoPoints.Select(p => transform.Transform(p)).ToList();

                // Strokes count as selected when at least 3 percent of their points fall inside
                // the lasso.
                var selectedStrokes = refInkCanvas.Strokes.HitTest(points, 3);
                if (selectedStrokes.Count <= 0)
                {
                    // With nothing hit, one fallback pass runs with checkOthersIfEmpty false, so
                    // the recursion goes at most one level deep. It tries the main canvas first,
                    // then the first page element that holds an ink canvas.
                    if (checkOthersIfEmpty)
                    {
                        if (refInkCanvas != inkCanvas)
                            StartCrop(inkCanvas, lassoPoints, false);
                        else
                        {
                            var items = pageElements.GetListBoxItems();
                            if (items?.Count > 0)
                            {
                                // First throws when no item holds an ink canvas; the outer catch
                                // swallows that.
                                var listBoxItem = items.First(i => i.FindRecursiveChild<InkCanvasEx>(a => a?.DataContext is InkPageElement) != null);
                                if (listBoxItem != null)
                                {
                                    var target = listBoxItem.FindRecursiveChild<InkCanvasEx>(a => a?.DataContext is InkPageElement, 1000, false);
                                    if (target != null)
                                        StartCrop(target, lassoPoints, false);
                                }
                            }
                        }
                    }
                    return;
                }

                // Bounds are each point, padded by half the pen size, plus 2 and a 25-unit margin
                // on every side. A single point with a 4-wide pen at x=100 gives a left edge of
                // 100-2-2-25=71.
                var maxOffset = 25;
                var bounds = selectedStrokes.SelectMany(s => s.StylusPoints.Select(p => new { StylusPoint = p, Size = new System.Windows.Size(s.DrawingAttributes.Width, s.DrawingAttributes.Height) })); 
                var minLeft = bounds.Min(p => p.StylusPoint.X - p.Size.Width / 2 - 2 - maxOffset);
                var maxRight = bounds.Max(p => p.StylusPoint.X + p.Size.Width / 2 + 2 + maxOffset);
                var minTop = bounds.Min(p => p.StylusPoint.Y - p.Size.Height / 2 - 2 - maxOffset);
                var maxBottom = bounds.Max(p => p.StylusPoint.Y + p.Size.Height / 2 + 2 + maxOffset);
                var size = new System.Windows.Size(maxRight - minLeft, maxBottom - minTop);

                // A selection 10 units or smaller on either side is left in place untouched.
                if (size.Width > 10 && size.Height > 10)
                {
                    refInkCanvas.Strokes.Remove(selectedStrokes);

                    var inkPageElement = refInkCanvas.DataContext as InkPageElement;
                    SelectedPageElement = inkPageElement;

                    if (IsWhiteboard)
                    {
                        // Peers are told to remove the strokes. A clone is sent because the
                        // strokes are moved to local origin just below.
                        Messenger.Default.Notify("AppRunAction", CurrentWhiteboardPageKey, new JsonObject(new InkAction
                        {
                            SourceKey = inkPageElement?.Key,
                            SourceSize = refInkCanvas.RenderSize,
                            Strokes = selectedStrokes.Clone().Select(s => (SimpleStroke)s).ToList(),
                            ActionType = InkActionType.Remove
                        }));
                    }

                    // The strokes are moved so the bounding box starts at 0,0 inside the crop
                    // element. The offset is put back through the element's render transform.
                    selectedStrokes.Transform(new Matrix { OffsetX = -minLeft, OffsetY = -minTop }, false);
                    cropOverlay.Cursor = System.Windows.Input.Cursors.Arrow;

                    cropElement.Children.Clear();
                    var element = new ContentControl
                    {
                        Width = size.Width,
                        Height = size.Height,
                        Tag = refInkCanvas,
                        Content = selectedStrokes,
                        ContentTemplate = this.TryFindResource("DragTemplate") as DataTemplate
                    };

#region Update menuCropTools
                    var options = new ManipulationOptions
                    {
                        SingleTouchRotation = false,
                        MinZoomSize = new System.Windows.Size(10, 10),
                        MaxZoomSize = new System.Windows.Size(20000, 20000)
                    };

                    var elementTransform = (Transform)refInkCanvas.TransformToVisual(cropOverlay);
                    // The crop element sits where the strokes used to be in overlay coordinates,
                    // keeping the canvas's scale and rotation.
                    var offset = elementTransform.Transform(new System.Windows.Point(minLeft, minTop));
                    var elementMatrix = elementTransform.Value;
                    elementMatrix.OffsetX = offset.X;
                    elementMatrix.OffsetY = offset.Y;
                    element.RenderTransform = new MatrixTransform(elementMatrix);
#if OTHER_VERSION // ApplyManipulationOptions rests on zoom helpers of another version (README)
                    ApplyManipulationOptions(element, options, null, null);
#endif

                    double menuCropToolsOffset = 20;
                        // Adjust menuCropTools position on scale and rotate
                    element.ManipulationCompleted += (s, args) =>
                    {
                        // The menu gap grows with the vertical scale but never drops below 20. The
                        // anchor still uses the original offset and unscaled size.
                        menuCropToolsOffset = Math.Max(20, 20 * element.RenderTransform.Value.Decompose2D().ScaleY);
                        menuCropTools.ShowAtPoint(new Point(offset.X + element.Width / 2, offset.Y + element.Height + menuCropToolsOffset));
                    };

                    // The start matrix and strokes are stored so the crop tools can work from the
                    // original placement.
                    menuCropTools.DataContext = element.DataContext = new CropData
                    {
                        StartMatrix = elementMatrix,
                        StartStrokes = selectedStrokes
                    };
                    menuCropTools.ShowAtPoint(new Point(offset.X + element.Width / 2, offset.Y + element.Height + menuCropToolsOffset), PopupPosition.CenterBottom);
#endregion

                    cropElement.Children.Add(element);
                }
            }
            catch { }
        }
#endregion

    }
}
