#nullable enable

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Ink;
using System.Windows.Media;
using DravoVo.TouchUtils;
using DravoVo.Utils;

namespace DravoVo
{
    partial class LayerWindow
    {

        #region EventHandlers
        #region DrawContainer
        #region OnTouchMove
        /// <summary>
        /// OnTouchMove
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnTouchMove(object? sender, InputEventArgs e)
        {
            #region Lasso
            // While a lasso is open, moves feed the crop outline instead of ink, and only the
            // device that opened the lasso (its id is kept in cropOverlay.Tag) may extend it;
            // moves from any other finger or pen are dropped.
            if (LassoActive)
            {
                if (!object.Equals(cropOverlay.Tag, e.Device.GetDeviceId()))
                    return;

                Point position = e.GetPosition(cropOverlay);
                // Each move becomes one straight segment, so the outline is a polyline whose
                // detail follows the rate of move events.
                selectionGeometry.Segments.Add(new LineSegment(position, true));
                return;
            }
            #endregion

            // The stroke key joins this window's UID with the touch device id; mouse and stylus
            // input always use 0, so they share one key while each finger gets its own. This must
            // match the key built on touch up, or the stroke is never closed.
            var touchId = $"{UID}_{(e is TouchEventArgs te ? te.TouchDevice.Id : 0)}";

            // Only pointers whose down event registered a stroke are drawn. Stray moves, such as
            // hovering or moves after the stroke ended, just reset the cursor.
            if (!drawingDetails.TryGetValue(touchId, out var detail))
            {
                if (Mouse.OverrideCursor != null)
                    Mouse.OverrideCursor = null;
                return;
            }

            #region Refresh Mouse cursor
            // A pen hides the system cursor while drawing; mouse and touch restore the default
            // cursor. The comparisons avoid setting OverrideCursor again on every move.
            PointerDeviceBase? pen = e.Device as PointerDeviceBase;
            if (pen?.PointerType == PointerType.Pen)
            {
                if (Mouse.OverrideCursor != Cursors.None)
                    Mouse.OverrideCursor = Cursors.None;
            }
            else if (Mouse.OverrideCursor != null)
                Mouse.OverrideCursor = null;
            #endregion

            // Each move is sent as its own StrokeData, with the point relative to the canvas the
            // stroke began on and that canvas's render size, so receivers can scale it to their
            // own canvas size.
            StrokeData strokeData = new StrokeData()
            {
                UID = touchId
            };
            strokeData.State = StrokeState.Move;
            strokeData.Point = e.GetPosition(detail.InkCanvas);
            strokeData.Size = detail.InkCanvas.RenderSize;
            strokeData.Mode = detail.Mode;
            strokeData.DrawingAttributes = detail.DrawingAttributes;
            // Devices without pressure, such as mouse and touch, fall back to a middle pressure of
            // 0.5.
            strokeData.PressureFactor = pen?.PressureFactor ?? 0.5f;
            strokeData.Tag = detail.Tag; 

            detail.InkCanvas.DrawData(strokeData);
            // On a whiteboard every local point is also sent to the other participants under the
            // current page key.
            if (IsWhiteboard)
                Messenger.Default.Notify("AppPageDraw", CurrentWhiteboardPageKey, strokeData);

            // An eraser stroke must reach every layer under it: the page item beneath the pointer
            // and the page canvas itself, not only the canvas where the stroke began. This is
            // skipped while the full screen overlay is shown.
            if (!fullScreenOverlay.IsVisible && strokeData.Mode == StrokeMode.Erase)
            {
                List<InkCanvasEx> allInkCanvasEx = new List<InkCanvasEx>();
                // The elements scroll viewer is page background, not an item, so no item canvas is
                // looked for when it is the source.
                if (!(e.OriginalSource is FrameworkElement { Name: "ScrollViewerElements" }))
                {
                    ListBoxItem? listBoxItem = (e.OriginalSource as DependencyObject)?.FindRecursiveParent<ListBoxItem>(null, 1000, false);
                    InkCanvasEx? elementInkCanvas = listBoxItem?.FindRecursiveChild<InkCanvasEx>(item => true, 1000, false);
                    // The canvas that already received the point is skipped, so it never erases
                    // twice.
                    if (elementInkCanvas != null && detail.InkCanvas != elementInkCanvas)
                        allInkCanvasEx.Add(elementInkCanvas);
                }
                if (detail.InkCanvas != inkCanvas)
                    allInkCanvasEx.Add(inkCanvas);

                foreach (InkCanvasEx item in allInkCanvasEx)
                {
                    // The point and eraser size are mapped into the target canvas's coordinates.
                    // For example, an item scaled by 2 gets an eraser twice as wide and tall.
                    StrokeData previousStrokeData = TrasformToVisual(strokeData, detail.InkCanvas, item);
                    // This check must run before DrawData, because DrawData may register the key
                    // on the target canvas.
                    bool isPositionData = item.HasDataPoint(touchId);
                    item.DrawData(previousStrokeData);
                    if (IsWhiteboard)
                    {
                        // The first point a canvas gets for this stroke is sent to others as Down,
                        // so remote canvases open a stroke before moves arrive. Locally the state
                        // stays Move.
                        if (!isPositionData)
                            previousStrokeData.State = StrokeState.Down;
                        Messenger.Default.Notify("AppPageDraw", CurrentWhiteboardPageKey, previousStrokeData);
                    }
                }
            }

            e.Handled = true;
        }
        #endregion

        #region OnTouchUp
        /// <summary>
        /// OnTouchUp
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnTouchUp(object? sender, InputEventArgs e)
        {
            #region Lasso
            // The lasso ends on the up event of the device that opened it. The outline is closed
            // with the last point and handed to the crop, with the same device rule as on move.
            if (LassoActive)
            {
                if (!object.Equals(cropOverlay.Tag, e.Device.GetDeviceId()))
                    return;

                Point position = e.GetPosition(cropOverlay);
                selectionGeometry.Segments.Add(new LineSegment(position, true));
                selectionGeometry.IsClosed = true;
                // The crop gets only the segment end points, in order. The figure's start point is
                // not part of this list.
                List<Point> points = selectionGeometry.Segments.Select(item => (Point)item.GetValue(LineSegment.PointProperty)).ToList();
                StartCrop(cropRefInkCanvas, points, true);
                return;
            }
            #endregion

            // Built the same way as on move, so the up event finds the stroke that was started.
            var touchId = $"{UID}_{(e is TouchEventArgs te ? te.TouchDevice.Id : 0)}";

            // TryRemove both looks up the stroke and ends its registration, so a repeated up event
            // does nothing.
            if (!drawingDetails.TryRemove(touchId, out var detail))
                return;

            // The Up state closes the stroke on the local canvas and, on a whiteboard, on remote
            // canvases too.
            StrokeData previousStrokeData = new StrokeData()
            {
                UID = touchId,
                State = StrokeState.Up,
                Point = e.GetPosition(detail.InkCanvas),
                Size = detail.InkCanvas.RenderSize,
                Mode = detail.Mode,
                DrawingAttributes = detail.DrawingAttributes,
                Tag = detail.Tag,
            };
            detail.InkCanvas.DrawData(previousStrokeData);
            if (IsWhiteboard)
                Messenger.Default.Notify("AppPageDraw", CurrentWhiteboardPageKey, previousStrokeData);

            if (!fullScreenOverlay.IsVisible && previousStrokeData.Mode == StrokeMode.Erase)
            {
                // Ends erase strokes on canvases not under the pointer, searching 12 levels deep,
                // because a move may have started an eraser stroke on them that never gets its own
                // up event.
#if OTHER_VERSION // InkCanvasEx.IsPointerOver and EndDrawing belong to another canvas and exist nowhere (README)
                List<InkCanvasEx>? allInkCanvasEx = drawContainer.FindRecursiveChilds<InkCanvasEx>(item => !item.IsPointerOver, 12);
                allInkCanvasEx?.ForEach(item => item.EndDrawing());
#endif
            }

            // Drawing as a whole ends only when no pointer still holds a stroke, so lifting one
            // finger of several keeps the others drawing.
            if (drawingDetails.Count == 0)
                EndDrawing();
        }
        #endregion
        #endregion

        #region OverlayWindow
        #region OnMouseMove
#if OTHER_VERSION // rests on MouseEventArgs.GetPointer, which exists nowhere (README)
        /// <summary>
        /// OnMouseMove
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnMouseMove(object sender, MouseEventArgs e)
        {
            // The overlay shows the same cursor as drawing: hidden for a pen and the default for
            // all other devices.
            var pointerData = e.GetPointer();
            if (pointerData is not null && pointerData.PointerType == PointerType.Pen)
            {
                if (Mouse.OverrideCursor is null)
                    Mouse.OverrideCursor = Cursors.None;
            }
            else
            {
                if (Mouse.OverrideCursor is not null)
                    Mouse.OverrideCursor = null;
            }
        }
#endif
        #endregion
        #endregion
        #endregion

        #region Functions
        /// <summary>
        /// TrasformToVisual
        /// </summary>
        /// <param name="strokeData"></param>
        /// <param name="fromVisual"></param>
        /// <param name="toVisual"></param>
        /// <returns></returns>
        private StrokeData TrasformToVisual(StrokeData strokeData, FrameworkElement fromVisual, FrameworkElement toVisual)
        {
            // The attributes are cloned so scaling the eraser for another canvas leaves the source
            // stroke's attributes unchanged.
            DrawingAttributes drawingAttributes = strokeData.DrawingAttributes.Clone();
            Transformation2D transformation2D = fromVisual.GetTransformation2D(toVisual);
            drawingAttributes.Width = drawingAttributes.Width * transformation2D.ScaleX;
            drawingAttributes.Height = drawingAttributes.Height * transformation2D.ScaleY;
            StrokeData newStrokeData = (StrokeData)strokeData.Clone();
            newStrokeData.Point = fromVisual.TranslatePoint(strokeData.Point, toVisual);
            // Size is the target's own render size, since receivers scale points by the size sent
            // with them.
            newStrokeData.Size = toVisual.RenderSize;
            newStrokeData.DrawingAttributes = drawingAttributes;
            // The tag names the target item's key, or null when the target is not a page item, so
            // the data is sent to the matching item.
            newStrokeData.Tag = (toVisual?.DataContext as InkPageElement)?.Key;

            return newStrokeData;
        }

#if OTHER_VERSION // rests on DisconnectState, InkPageElement.DetachElementFromItemSource, InkPageElement.SaveToFolderAsync, IsInkingElementCacheValid, IsNextItemIsFileUpload, ReadOnlyObservableCollection<InkPageElement>.Remove ..., which exist nowhere (README)
        /// <summary>
        /// RemoveElementFromCurrentInkPage
        /// </summary>
        /// <param name="listBoxItem"></param>
        /// <param name="notifyToServer"></param>
        private async void RemoveElementFromCurrentInkPage(ListBoxItem listBoxItem, bool notifyToServer = true)
        {
            if (listBoxItem.Content is InkPageElement element)
            {
                // Saving starts before the item is detached and is awaited after the view is
                // cleared, so removal does not wait for disk work.
                Task task = element.SaveToFolderAsync();

                InkPageElement? inkPageElement = drawContainer.Children.FindChild(element.Key, item => item is InkPageElement) as InkPageElement;
                if (inkPageElement != null)
                {
                    // The state is reset before the element is detached from the container.
                    inkPageElement.Tag = DisconnectState.Normal;
                    inkPageElement.DetachElementFromItemSource(drawContainer);

                    // Page state keys are "inkNormal" or "inkWhite§" followed by the whiteboard
                    // page key. The same format is built in every method here and must stay the
                    // same.
                    string currentPageState = $"ink" + (IsWhiteboard ? $"White§{CurrentWhiteboardPageKey}" : "Normal");
                    InkPage currentInkPage = GetStateInkPage(currentPageState);

                    if (drawContainer.Children.Remove(inkPageElement) == false)
                        Console.WriteLine("Remove Failed, element : " + inkPageElement.Name);
                    currentInkPage.ElementsList.Remove(element);

                }
                // Clearing Content and Tag drops the item's link to the element and its data.
                listBoxItem.Content = null;
                listBoxItem.Tag = null;

                await task;

                if (IsWhiteboard)
                {
                    // notifyToServer is false when the removal came from another participant, so
                    // it is not sent back.
                    if (notifyToServer)
                        Messenger.Default.Notify("AppRemoveWhiteboardElement", CurrentWhiteboardPageKey, element.Key);
                    if (!IsNextItemIsFileUpload(listBoxItem))
                        Messenger.Default.Notify("AppRemoveFileUploadByWhiteboardPage");

                    // Marks the inking element cache for rebuild after the item set has changed.
                    IsInkingElementCacheValid = false;
                }
            }
        }
#endif

#if OTHER_VERSION // rests on InkPageElement.GetInkPageElement, InkPageElement.getListBox, Resolver, SpecialFilesData, which exist nowhere (README)
        /// <summary>
        /// AddPageElementsToListAsync
        /// </summary>
        /// <param name="name"></param>
        /// <param name="uri"></param>
        /// <param name="point"></param>
        /// <returns></returns>
        private async Task<InkPageElement> AddPageElementsToListAsync(string name, Uri uri, Point? point = null)
        {
            SpecialFilesData specialFilesData = new SpecialFilesData()
            {
                FileName = name,
                Url = uri,
            };

            // The element is registered on the current page before its content loads, so it counts
            // toward the page limits right away.
            var element = CreateNewPageElement(name, point);
            var ListBox = element.getListBox();

            // Content, the list item and attaching all run on the list box's dispatcher, and the
            // method returns only after the element reports it is available.
            await ListBox.Dispatcher.InvokeOrExecuteAsync(async () =>
            {
                
                await element.SetElementContentAsync(specialFilesData);
                ListBoxItem listBoxItem = new ListBoxItem() ;
                listBoxItem.Style = (Style)TryFindResource("ListBoxItemFullStyle");
                listBoxItem.Content = element;
                listBoxItem.Tag = specialFilesData;
                // The list item template must contain a Thumb. Its DragCompleted is used to pick
                // up moves of the item.
                listBoxItem.ApplyTemplate();
                Thumb? thumb = listBoxItem.FindFirstChild<Thumb>();
                if (thumb != null)
                    thumb.DragCompleted += Thumb_DragCompleted;
                ListBox?.Items.Add(listBoxItem);
                element.AttachElementFromItemSource(drawContainer);
                await element.WaitElementAvailableAsync();
            });

            if (IsWhiteboard)
            {
                _ = Task.Run(async () =>
                {
                    var caller = new Resolver.CallingDispatcherContext();
                    var dispatcher = Resolver.DispatcherOf(caller);
                    await dispatcher.InvokeOrExecuteAsync(() =>
                    {
                        // The element is shared only if the user is still on the page it was added
                        // to. If the page changed while loading, the sync is skipped.
                        bool bIsPageChanged = CurrentWhiteboardPageKey != element.getCurrentPagekey();
                        if (!bIsPageChanged)
                        {
                            string currentPageState = $"ink" + (IsWhiteboard ? $"White§{CurrentWhiteboardPageKey}" : "Normal");
                            InkPage currentInkPage = GetStateInkPage(currentPageState);
                            currentInkPage.AddElementToSynchronization(element.GetInkPageElement());
                        }
                    });
                });
            }
            // The same element is returned whether or not the sync was scheduled, and the sync may
            // finish after this returns.
            return element.GetInkPageElement();
        }
#endif

#if OTHER_VERSION // rests on InkPageElement.GetInkPageElement, InkPageElement.getListBox, Resolver, which exist nowhere (README)
        /// <summary>
        /// AddPageElementsToListAsync
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="point"></param>
        /// <returns></returns>
        private async Task<InkPageElement> AddPageElementsToListAsync(string filePath, Point? point = null)
        {
        
            var element = CreateNewPageElement(filePath, point);
            var ListBox = element.getListBox();

            await ListBox.Dispatcher.InvokeOrExecuteAsync(async () =>
            {
                await element.SetElementContentAsync(filePath);
                ListBoxItem listBoxItem = new ListBoxItem();
                listBoxItem.Style = (Style)TryFindResource("ListBoxItemFullStyle");
                listBoxItem.Content = element;
                // For files, the list item's Tag holds the path. Other overloads store their
                // source object there.
                listBoxItem.Tag = filePath;
                listBoxItem.ApplyTemplate();
                Thumb? thumb = listBoxItem.FindFirstChild<Thumb>();
                if (thumb != null)
                    thumb.DragCompleted += Thumb_DragCompleted;
                ListBox?.Items.Add(listBoxItem);
                element.AttachElementFromItemSource(drawContainer);
                await element.WaitElementAvailableAsync();
            });

            if (IsWhiteboard)
            {
                _ = Task.Run(async () =>
                {
                    var caller = new Resolver.CallingDispatcherContext();
                    var dispatcher = Resolver.DispatcherOf(caller);
                    await dispatcher.InvokeOrExecuteAsync(() =>
                    {
                        bool bIsPageChanged = CurrentWhiteboardPageKey != element.getCurrentPagekey();
                        if (!bIsPageChanged)
                        {
                            string currentPageState = $"ink" + (IsWhiteboard ? $"White§{CurrentWhiteboardPageKey}" : "Normal");
                            InkPage currentInkPage = GetStateInkPage(currentPageState);
                            currentInkPage.AddElementToSynchronization(element.GetInkPageElement());
                        }
                    });
                });
            }
            return element.GetInkPageElement();
        }
#endif

#if OTHER_VERSION // rests on InkPageElement.GetInkPageElement, InkPageElement.getListBox, Resolver, WebResult.ResultFilePath, which exist nowhere (README)
        private async Task<InkPageElement> AddPageElementsToListAsync(WebResult webResult, Point? point = null)
        {

            var filePath = webResult.ResultFilePath;
            var element = CreateNewPageElement(filePath, point);
            var ListBox = element.getListBox();

            await ListBox.Dispatcher.InvokeOrExecuteAsync(async () =>
            {

                await element.SetElementContentAsync(webResult);
                ListBoxItem listBoxItem = new ListBoxItem();
                listBoxItem.Style = (Style)TryFindResource("ListBoxItemFullStyle");
                listBoxItem.Content = element;
                listBoxItem.Tag = webResult;
                listBoxItem.ApplyTemplate();
                Thumb? thumb = listBoxItem.FindFirstChild<Thumb>();
                if (thumb != null)
                    thumb.DragCompleted += Thumb_DragCompleted;
                ListBox?.Items.Add(listBoxItem);
                element.AttachElementFromItemSource(drawContainer);
                await element.WaitElementAvailableAsync();
            });

            if (IsWhiteboard)
            {
                _ = Task.Run(async () =>
                {
                    var caller = new Resolver.CallingDispatcherContext();
                    var dispatcher = Resolver.DispatcherOf(caller);
                    await dispatcher.InvokeOrExecuteAsync(() =>
                    {
                        bool bIsPageChanged = CurrentWhiteboardPageKey != element.getCurrentPagekey();
                        if (!bIsPageChanged)
                        {
                            string currentPageState = $"ink" + (IsWhiteboard ? $"White§{CurrentWhiteboardPageKey}" : "Normal");
                            InkPage currentInkPage = GetStateInkPage(currentPageState);
                            currentInkPage.AddElementToSynchronization(element.GetInkPageElement());
                        }
                    });
                });
            }
            return element.GetInkPageElement();
        }
#endif

#if OTHER_VERSION // rests on ADManagerItem.MapKey, InkPageElement.GetInkPageElement, InkPageElement.getListBox, Resolver, which exist nowhere (README)
        private async Task<InkPageElement> AddPageElementsToListAsync(ADManagerItem adManagerItem, Point? point = null)
        {
            // Ad items use MapKey as the element name.
            var filePath = adManagerItem.MapKey;
            var element = CreateNewPageElement(filePath, point);
            var ListBox = element.getListBox();

            await ListBox.Dispatcher.InvokeOrExecuteAsync(async () =>
            {

                await element.SetElementContentAsync(adManagerItem);
                ListBoxItem listBoxItem = new ListBoxItem();
                listBoxItem.Style = (Style)TryFindResource("ListBoxItemFullStyle");
                listBoxItem.Content = element;
                listBoxItem.Tag = adManagerItem;
                listBoxItem.ApplyTemplate();
                Thumb? thumb = listBoxItem.FindFirstChild<Thumb>();
                if (thumb != null)
                    thumb.DragCompleted += Thumb_DragCompleted;
                ListBox?.Items.Add(listBoxItem);
                element.AttachElementFromItemSource(drawContainer);
                await element.WaitElementAvailableAsync();
            });

            if (IsWhiteboard)
            {
                _ = Task.Run(async () =>
                {
                    var caller = new Resolver.CallingDispatcherContext();
                    var dispatcher = Resolver.DispatcherOf(caller);
                    await dispatcher.InvokeOrExecuteAsync(() =>
                    {
                        bool bIsPageChanged = CurrentWhiteboardPageKey != element.getCurrentPagekey();
                        if (!bIsPageChanged)
                        {
                            string currentPageState = $"ink" + (IsWhiteboard ? $"White§{CurrentWhiteboardPageKey}" : "Normal");
                            InkPage currentInkPage = GetStateInkPage(currentPageState);
                            currentInkPage.AddElementToSynchronization(element.GetInkPageElement());
                        }
                    });
                });
            }
            return element.GetInkPageElement();
        }
#endif

        /// <summary>
        /// CheckCanAddNewElementToCurrentPage
        /// </summary>
        /// <returns></returns>
        private bool CheckCanAddNewElementToCurrentPage()
        {
            string currentPageState = $"ink" + (IsWhiteboard ? $"White§{CurrentWhiteboardPageKey}" : "Normal");
            // true is passed so the page exists before it is counted.
            InkPage currentInkPage = GetStateInkPage(currentPageState, true);
            // The count includes every element already on the page, so the limit is reached when
            // the count equals MaxElementPerPage.
            if (currentInkPage.ElementsList.Count() < ApplicationManager.Default.MaxElementPerPage)
            {
            }
            else
            {
                Messenger.Default.Notify("AppShowAlertMessage", string.Format(LanguageDictionary.Default.GetValue("LayerNoMoreElements"), ApplicationManager.Default.MaxElementPerPage));
                return false;
            }
            return true;
        }

#if OTHER_VERSION // rests on InkPageElement.OriginalLink, which exists nowhere (README)
        /// <summary>
        /// CheckCanAddNewBrowserToCurrentPage
        /// </summary>
        /// <returns></returns>
        private bool CheckCanAddNewBrowserToCurrentPage()
        {
            string currentPageState = $"ink" + (IsWhiteboard ? $"White§{CurrentWhiteboardPageKey}" : "Normal");
            InkPage currentInkPage = GetStateInkPage(currentPageState, true);
            int browserCount = 0;
            // Only elements with a non blank OriginalLink count as browsers. The limit is reached
            // when the count equals MaxBrowserPerPage.
            if (currentInkPage.ElementsList is not null)
                browserCount = currentInkPage.ElementsList.Where(item => item.OriginalLink is not null && string.IsNullOrWhiteSpace(item.OriginalLink) == false).Count();

            if (browserCount >= ApplicationManager.Default.MaxBrowserPerPage)
            {
                Messenger.Default.Notify("AppShowAlertMessage", string.Format(LanguageDictionary.Default.GetValue("LayerNoMoreBrowser"), ApplicationManager.Default.MaxBrowserPerPage));
                return false;
            }

            return true;
        }
#endif

        /// <summary>
        /// CreateNewPageElement
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="point"></param>
        /// <param name="randomOffset"></param>
        /// <returns></returns>
        private InkPageElement? CreateNewPageElement(string fileName, Point? point = null, uint randomOffset = 30)
        {
            // New elements start at 300 by 300, centered on the drop point or on the container.
            Size originSize = new Size(300, 300);

            string currentPageState = $"ink" + (IsWhiteboard ? $"White§{CurrentWhiteboardPageKey}" : "Normal");
            InkPage currentInkPage = GetStateInkPage(currentPageState, true);

            double left, top;
            if (point != null)
            {
                // The drop point is in window coordinates and is mapped into drawContainer before
                // centering.
                Point aPoint = this.TransformToVisual(drawContainer).Transform((Point)point);
                left = aPoint.X - originSize.Width / 2;
                top = aPoint.Y - originSize.Height / 2;
            }
            else
            {
                left = (drawContainer.RenderSize.Width - originSize.Width) / 2;
                // Without a point, 80 is subtracted from the height before centering. For example,
                // a 1080 high container puts top at (1080 - 300 - 80) / 2 = 350.
                top = (drawContainer.RenderSize.Height - originSize.Height - 80) / 2;
            }

            if (randomOffset > 0)
            {
                // A random shift of up to 30 on each axis keeps repeated adds from landing exactly
                // on top of each other. Random.Next's upper bound is exclusive, so the shift runs
                // from -30 to 29.
                Random _random = new Random(DateTime.Now.Ticks.GetHashCode());
                left += _random.Next(-(int)randomOffset, (int)randomOffset);
                top -= _random.Next(-(int)randomOffset, (int)randomOffset);
            }

            int zIndex;
            if (currentInkPage.ElementsList?.Any() ?? false)
            {
                // New elements go one above the current top ZIndex. An empty page starts at 0.
                zIndex = currentInkPage.ElementsList.Max(item => item.ZIndex) + 1;
            }
            else
            {
                zIndex = 0;
            }

            // A short GUID gives each element a key used for lookup and whiteboard sync.
            string key = StringExtensions.GetShortGuid();

            MeetingElement meetingElement = new MeetingElement()
            {
                ContainerSize = drawContainer.RenderSize,
                ManipulationData = new Transformation2D() { X = left, Y = top, ScaleX = 1, ScaleY = 1 },
                ZIndex = zIndex,
                State = string.Empty,
                CurrentIndex = 0,
                Name = fileName,
                Key = key,
            };

            return currentInkPage.AddElement(meetingElement);
        }

        /// <summary>
        /// ToMeetingElement
        /// </summary>
        /// <param name="inkPageElement"></param>
        /// <returns></returns>
        private MeetingElement? ToMeetingElement(InkPageElement inkPageElement)
        {
            // Returns null for a null element, so callers must handle a null result.
            if (inkPageElement is null) return null;

            // ContainerSize is the current render size of drawContainer, not the size stored when
            // the element was created, so receivers scale by the sender's present layout.
            var meetingElement = new MeetingElement()
            {
                Key = inkPageElement.Key,
                ContainerSize = drawContainer.RenderSize,
                ManipulationData = inkPageElement.ManipulationData,
                ZIndex = inkPageElement.ZIndex,
                Size = inkPageElement.Size,
                State = inkPageElement.State,
                CurrentIndex = inkPageElement.CurrentIndex,
                Strokes = inkPageElement.GetPagesStrokes(),
                Name = inkPageElement.Name,
                InFullscreen = inkPageElement.InFullscreen
            };

            return meetingElement;
        }

        #endregion
    }
}
