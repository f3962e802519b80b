using CefSharp;
using Microsoft.Exchange.WebServices.Data;
using Newtonsoft.Json;
using Remago.SOLRITRA.EWS;
using DravoVo.Utils;
using System;
using System.Linq;
using System.Net.Http;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using ZXing;
using ZXing.Common;
using ZXing.QrCode;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using DrawingPoint = System.Drawing.Point;
using JsonObject = SOLRITRA.Core.Entities.JsonObject;

namespace DravoVo
{
    public partial class LayerWindow : BaseWindow
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void StopCrop()
        {
            // Any failure during the drop is swallowed. The finally block still clears the crop
            // state, so a failed drop just discards the lasso selection.
            try
            {
                if (cropElement.Children.Count > 0)
                {
                    ContentControl croppedElement = cropElement.Children[0] as ContentControl;

                    InkCanvasEx cropRefInkCanvasCopy = croppedElement.Tag as InkCanvasEx;

                    if (cropRefInkCanvasCopy != null)
                    {
                        // The content is cloned, so the transforms below change only the copy and
                        // leave the strokes on the crop element as they are.
                        StrokeCollection cropInkElementStrokes = (croppedElement != null ? croppedElement.Content as StrokeCollection : null)?.Clone() ?? new StrokeCollection();

                        // Order matters: the element's own RenderTransform (move, scale, rotate)
                        // is applied first, and the overlay-to-canvas mapping second, so the
                        // strokes end up in the target canvas's coordinates. Swapping the two
                        // would scale or rotate around the wrong origin.
                        cropInkElementStrokes.Transform(croppedElement.RenderTransform.Value, false);

                        // TransformToVisual returns a GeneralTransform; this cast assumes the two
                        // visuals are related by an affine transform and throws otherwise. Any
                        // such throw lands in the catch below, which drops the crop.
                        Matrix cropElementTransformationToInkCanvas = ((Transform)cropOverlay.TransformToVisual(cropRefInkCanvasCopy)).Value;

                        cropInkElementStrokes.Transform(cropElementTransformationToInkCanvas, false);

                        Transformation2D cropTransformation = croppedElement.GetTransformation2D(cropRefInkCanvasCopy);

                        if (cropTransformation.ScaleX != 1)
                        {
                            cropInkElementStrokes.ForEach(stroke =>
                            {
                                stroke.DrawingAttributes = stroke.DrawingAttributes.Clone();
                                if(cropTransformation.ScaleX != 1)
                                {
                                    stroke.DrawingAttributes.StylusTipTransform = Matrix.Identity;
                                }
                            });
                        }

                        // The target canvas's full area in its own coordinates, running from (0,0)
                        // to ActualWidth by ActualHeight.
                        var screenRegion = new Rect(0, 0, cropRefInkCanvasCopy.ActualWidth, cropRefInkCanvasCopy.ActualHeight);

                        // Only strokes with at least 1% of their points inside the canvas area are
                        // kept. A stroke dragged almost entirely off the page is dropped.
                        var crop = cropInkElementStrokes.HitTest(screenRegion, 1);

                        if (crop.Count > 0)
                        {
                            // Strokes are added locally first; the Notify below then sends the
                            // same strokes to the other participants as an Add action.
                            cropRefInkCanvasCopy.Strokes.Add(crop);
                            if (IsWhiteboard)
                            {
                                var pageId = (cropRefInkCanvasCopy.DataContext as InkPageElement)?.Key;

                                // SourceSize carries the canvas size at the time of the drop, so
                                // receivers can rescale the stroke points to their own canvas
                                // size.
                                Messenger.Default.Notify("AppRunAction", CurrentWhiteboardPageKey, new JsonObject(new InkAction()
                                {
                                    SourceKey = pageId,
                                    SourceSize = cropRefInkCanvasCopy.RenderSize,
                                    Strokes = crop.Select(s => (SimpleStroke)s).ToList(),
                                    ActionType = InkActionType.Add
                                }));
                            }
                        }
                        else if (cropRefInkCanvasCopy != inkCanvas)
                        {
                            croppedElement.Tag = inkCanvas;
                            StopCrop();
                        }
                    }
                }
            }
            catch
            {
                // ignored
            }
            finally
            {
                // This runs on every path, including after the recursive retry, so the overlay
                // stops catching taps and the tap handler is removed.
                ClearCropData();
            }

            // This is set only after cleanup, so the lasso mode ends even when nothing was
            // dropped.
            LassoActive = false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ClearCrop()
        {
            ClearCropData();
            LassoActive = false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ClearCropData()
        {
            selectionGeometry.Segments.Clear();
            cropElement.Children.Clear();
            menuCropTools.DataContext = null;
            cropRefInkCanvas = null;
            cropOverlay.Tag = null;
            cropOverlay.IsHitTestVisible = false;
            Gesture.RemoveTapHandler(cropOverlay, CropElement_Tap);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void CropElement_Tap(object sender, ParamRoutedEventArgs<object> ex)
        {
            StopCrop();
        }

#if OTHER_VERSION // rests on HandleEndCurrentMeetingAsync, which exists nowhere (README)
        [MethodImpl(MethodImplOptions.NoInlining)]
        private async void DisconnectMeetingButton_Click(object sender, RoutedEventArgs e)
        {
            switch (this.TryExtractSender<MenuItem>(sender))
            {
                case TrySenderResult trySenderResult:
                    switch (trySenderResult.Value)
                    {
                        case MenuItem menu:
                        default:
                            await HandleEndCurrentMeetingAsync();
                            break;
                    }
                    break;
            }
        }
#endif

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Layer_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Entering the sync or connection layer ends any drawing that is in progress on the
            // current page.
            if (syncLayer.IsVisible || connectionLayer.IsVisible)
            {
                EndCurrentPageDrawing();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void FixedQrCnt_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            CheckQrDimensions();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void PagesBar_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            CheckPagesDimensions();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void CheckQrDimensions()
        {
            if (fixedQrCnt.IsVisible)
            {
                // This forces a layout pass so GetBounds reflects the size just made visible and
                // not a stale one.
                fixedQrCnt.UpdateLayout();
                Rect qrCntBounds = fixedQrCnt.GetBounds();
                Rect buttonsCntBounds = buttonsBar.GetBounds();

                if (buttonsCntBounds.IntersectsWith(qrCntBounds))
                {
                    Grid.SetRow(dataCnt, 0);
                    Grid.SetRow(qrCnt, 1);
                }
                else
                {
                    Grid.SetRow(dataCnt, 1);
                    Grid.SetRow(qrCnt, 0);
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void CheckPagesDimensions()
        {
            if (pagesBar.IsVisible)
            {
                // The full layout is reset first, so a bar that has become wider again gets its
                // buttons back.
                prevPageButton.Visibility = Visibility.Visible;
                nextPageButton.Visibility = Visibility.Visible;
                this.OpenAddMenuButton.Visibility = Visibility.Collapsed;
                this.AddButtonsCnt.Visibility = Visibility.Visible;

                pagesBar.UpdateLayout();
                var pagesBounds = pagesBar.GetBounds();
                var buttonsCntBounds = buttonsBar.GetBounds();

                if (buttonsCntBounds.IntersectsWith(pagesBounds))
                {
                    prevPageButton.Visibility = Visibility.Collapsed;
                    nextPageButton.Visibility = Visibility.Collapsed;

                    // The layout is measured again after collapsing prev and next, so the second
                    // overlap check sees the narrower pages bar.
                    pagesBar.UpdateLayout();
                    pagesBounds = pagesBar.GetBounds();
                    buttonsCntBounds = buttonsBar.GetBounds();

                    if (buttonsCntBounds.IntersectsWith(pagesBounds))
                    {
                        this.OpenAddMenuButton.Visibility = Visibility.Visible;
                        this.AddButtonsCnt.Visibility = Visibility.Collapsed;
                    }
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private async void LassoMenuButton_Click(object sender, RoutedEventArgs e)
        {
            switch (this.TryExtractSender<MenuItem>(sender))
            {
                case TrySenderResult trySenderResult:
                    switch (trySenderResult.Value)
                    {
                        case MenuItem menu:
                        default:
                            // This only flips the mode. Leaving lasso through StopCrop or
                            // ClearCrop also sets it to false.
                            LassoActive = !LassoActive;
                            break;
                    }
                    break;
            }
        }

#if OTHER_VERSION // rests on UndoButtonButtonAsync, which exists nowhere (README)
        [MethodImpl(MethodImplOptions.NoInlining)]
        private async void UndoButton_Click(object sender, RoutedEventArgs e)
        {
            switch (this.TryExtractSender<Button>(sender))
            {
                case TrySenderResult trySenderResult:
                    switch (trySenderResult.Value)
                    {
                        case Button undoButton:
                        default:
                            await UndoButtonButtonAsync();
                            break;
                    }
                    break;
            }
        }
#endif

#if OTHER_VERSION // rests on RedoButtonButtonAsync, which exists nowhere (README)
        [MethodImpl(MethodImplOptions.NoInlining)]
        private async void RedoButton_Click(object sender, RoutedEventArgs e)
        {
            switch (this.TryExtractSender<Button>(sender))
            {
                case TrySenderResult trySenderResult:
                    switch (trySenderResult.Value)
                    {
                        case Button redoButton:
                        default:
                            await RedoButtonButtonAsync();
                            break;
                    }
                    break;
            }
        }
#endif

#if OTHER_VERSION // rests on HandleEndSessionAsync, which exists nowhere (README)
        [MethodImpl(MethodImplOptions.NoInlining)]
        private async void EndSessionButton_Click(object sender, RoutedEventArgs e)
        {
            switch (this.TryExtractSender<MenuItem>(sender))
            {
                case TrySenderResult trySenderResult:
                    switch (trySenderResult.Value)
                    {
                        case MenuItem menu:
                        default:
                            await HandleEndSessionAsync();
                            break;
                    }
                    break;
            }
        }
#endif

#if OTHER_VERSION // rests on ShareOverSolritra, which exists nowhere (README)
        [MethodImpl(MethodImplOptions.NoInlining)]
        private async void SolritraShareButton_Click(object sender, RoutedEventArgs e)
        {
            switch (this.TryExtractSender<Button>(sender))
            {
                case TrySenderResult trySenderResult:
                    switch (trySenderResult.Value)
                    {
                        case Button button:
                        default:
                            // Passing false selects one of ShareOverSolritra's two modes for this
                            // button.
                            await ShareOverSolritra(false);
                            break;
                    }
                    break;
            }
        }
#endif

#if OTHER_VERSION // rests on HandleShowSettingsAsync, which exists nowhere (README)
        [MethodImpl(MethodImplOptions.NoInlining)]
        private async void OpenSettingsButton_Click(object sender, RoutedEventArgs e)
        {
            switch (this.TryExtractSender<MenuItem>(sender))
            {
                case TrySenderResult trySenderResult:
                    switch (trySenderResult.Value)
                    {
                        case MenuItem menu:
                        default:
                            await HandleShowSettingsAsync();
                            break;
                    }
                    break;
            }
        }
#endif

#if OTHER_VERSION // rests on a Skype instance and a CurrentMeeting member that exist nowhere (README)
        [MethodImpl(MethodImplOptions.NoInlining)]
        private async void SkypeButton_Click(object sender, RoutedEventArgs e)
        {
            switch (this.TryExtractSender<MenuItem>(sender))
            {
                case TrySenderResult trySenderResult:
                    switch (trySenderResult.Value)
                    {
                        case MenuItem menu:
                        default:
                            // The returned value is not used here; the call only opens the web
                            // call for the current meeting.
                            var webCall = new Skype().OpenWebCall(CurrentMeeting);
                            return;
                    }
                    break;
            }
        }
#endif

#if OTHER_VERSION // rests on HandleReopenEmailMeetingInvitationAsync, which exists nowhere (README)
        [MethodImpl(MethodImplOptions.NoInlining)]
        private async void OpenUsersMenuButton_Click(object sender, RoutedEventArgs e)
        {
            switch (this.TryExtractSender<MenuItem>(sender))
            {
                case TrySenderResult trySenderResult:
                    switch (trySenderResult.Value)
                    {
                        case MenuItem usersMenu:
                        default:
                            await HandleReopenEmailMeetingInvitationAsync();
                            break;
                    }
                    break;
            }
        }
#endif

        [MethodImpl(MethodImplOptions.NoInlining)]
        private async void PreviousPageMenuButton_Click(object sender, RoutedEventArgs e)
        {
            switch (this.TryExtractSender<MenuItem>(sender))
            {
                case TrySenderResult trySenderResult:
                    switch (trySenderResult.Value)
                    {
                        case MenuItem menu:
                        default:
                            await HandlePageNavigationActionAsync(NavigationAction.Previous);
                            break;
                    }
                    break;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private async void NextPageMenuButton_Click(object sender, RoutedEventArgs e)
        {
            switch (this.TryExtractSender<MenuItem>(sender))
            {
                case TrySenderResult trySenderResult:
                    switch (trySenderResult.Value)
                    {
                        case MenuItem menu:
                        default:
                            await HandlePageNavigationActionAsync(NavigationAction.Next);
                            break;
                    }
                    break;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private async void OpenPagesMenuButton_Click(object sender, RoutedEventArgs e)
        {
            switch (this.TryExtractSender<MenuItem>(sender))
            {
                case TrySenderResult trySenderResult:
                    switch (trySenderResult.Value)
                    {
                        case MenuItem pagesMenu:
                        default:
                            await OpenPageList();
                            break;
                    }
                    break;
            }
        }

#if OTHER_VERSION // rests on OpenFilesList, which exists nowhere (README)
        [MethodImpl(MethodImplOptions.NoInlining)]
        private async void OpenFilesMenuButton_Click(object sender, RoutedEventArgs e)
        {
            switch (this.TryExtractSender<MenuItem>(sender))
            {
                case TrySenderResult trySenderResult:
                    switch (trySenderResult.Value)
                    {
                        case MenuItem filesMenu:
                        default:
                            await OpenFilesList();
                            break;
                    }
                    break;
            }
        }
#endif

        [MethodImpl(MethodImplOptions.NoInlining)]
        private async void OpenQrCodeMenuButton_Click(object sender, RoutedEventArgs e)
        {
            switch (this.TryExtractSender<MenuItem>(sender))
            {
                case TrySenderResult trySenderResult:
                    switch (trySenderResult.Value)
                    {
                        case MenuItem qrCodeMenu:
                        default:
                            await OpenQrCodeList();
                            break;
                    }
                    break;
            }
        }

#if OTHER_VERSION // rests on ShowAddWindow, which exists nowhere (README)
        [MethodImpl(MethodImplOptions.NoInlining)]
        private async void OpenAddMenuButton_Click(object sender, RoutedEventArgs e)
        {
            switch (this.TryExtractSender<MenuItem>(sender))
            {
                case TrySenderResult trySenderResult:
                    switch (trySenderResult.Value)
                    {
                        case MenuItem addMenu:
                        default:
                            await ShowAddWindow();
                            break;
                    }
                    break;
            }
        }
#endif
    }
}
