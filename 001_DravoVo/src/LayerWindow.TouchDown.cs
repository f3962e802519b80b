/*
 * Handles a touch or pen press on the layer window. Before any drawing, it may drop the press,
 * cancel a pending element tap, leave lasso mode, or start a lasso selection. For a drawing press
 * it picks the ink canvas that receives the stroke. On a whiteboard that is the selected or
 * touched page element's canvas or the main inkCanvas, depending on drawing type and whiteboard
 * state, with pen size adjusted for the element's scale. It then builds a DrawingDetail, applies
 * eraser and colour overrides from the device data, and stores it in drawingDetails under the
 * window UID plus the device id. Finally it sends a Down StrokeData to that canvas, and whiteboard
 * presses are also published through Messenger as "AppPageDraw".
 */
using NLog;
using DravoVo.TouchUtils;
using DravoVo.Utils;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;

namespace DravoVo
{
    public partial class LayerWindow : BaseWindow
    {
        private void OnTouchDown(object sender, InputEventArgs e)
        {
            // Presses are dropped entirely while the connection or sync layer is shown.
            if (connectionLayer.IsVisible || syncLayer.IsVisible)
            {
                return;
            }

            // A new press cancels the pending element-tap token unless it lands inside the visible
            // element tools menu; the field is nulled so the token is not cancelled or disposed
            // again.
            if (this.elementTapCTS != null && !(menuElementTools.IsVisible && menuElementTools.IsInElement(e)))
            {
                this.elementTapCTS?.Cancel();
                this.elementTapCTS?.Dispose();
                this.elementTapCTS = null;
            }

            // Presses over the whiteboard tools never draw; a press on the layers bar also ends
            // lasso mode.
            if (IsWhiteboard && e.IsOverElement(toolsContainer))
            {
                if (LassoActive && e.IsOverElement(layersBar))
                {
                    LassoActive = false;
                }
                return;
            }

            #region Selection
            if (LassoActive)
            {
                SelectedPageElement = null;
                // A lasso starts only with a single active input device and an empty crop element,
                // so a second finger or an existing crop leaves the current selection alone.
                if (cropElement.Children.Count > 0 || this.GetActiveInputDevices().Count > 1)
                {
                    return;
                }

                selectionGeometry.Segments.Clear();
                // The overlay's Tag records which device owns this lasso.
                cropOverlay.Tag = ((InputDevice)e.Device).GetDeviceId();
                cropRefInkCanvas = null;
                Point p = e.GetPosition(cropOverlay);

                // The reference canvas is chosen in order: the selected item's ink canvas when the
                // full-screen overlay is shown, then the ink element under the press point, then
                // the main inkCanvas.
                if (fullScreenOverlay.IsVisible)
                {
                    ListBoxItem selectedItem = pageElements.FindRecursiveChild<ListBoxItem>(item => item.IsSelected, 10, false);
                    cropRefInkCanvas = selectedItem?.FindRecursiveChild<InkCanvasEx>(c => (c.DataContext as InkPageElement) != null, 1000, false);
                }
                if (cropRefInkCanvas == null)
                {
                    DependencyObject hitElement = (pageElements.InputHitTest(p) as DependencyObject)?.FindRecursiveParent<ListBoxItem>(i => i.DataContext is InkPageElement, 1000, true);
                    cropRefInkCanvas = hitElement?.FindRecursiveChild<InkCanvasEx>(c => (c.DataContext as InkPageElement) != null, 1000, false);
                }
                if (cropRefInkCanvas == null)
                {
                    cropRefInkCanvas = inkCanvas;
                }

                // The lasso path begins open, with one stroked segment at the press point.
                selectionGeometry.StartPoint = p;
                selectionGeometry.IsClosed = false;
                selectionGeometry.Segments.Add(new LineSegment(p, isStroked: true));
                return;
            }
            #endregion

            if (IsWhiteboard)
            {
                Meeting meeting = ApplicationManager.Default.CurrentMeeting;
                // In a meeting without write rights, the selection is cleared and the event is
                // marked handled so no stroke starts; with no meeting, drawing is allowed.
                if (meeting != null && !meeting.CanWrite)
                {
                    SelectedPageElement = null;
                    e.Handled = true;
                    return;
                }
            }

            // StartDrawing runs only when no stroke is in progress for any device.
            if (drawingDetails.Count == 0)
            {
                StartDrawing();
            }

            int id = (e.Device as InputDevice).GetId();
            // The stroke key combines the window UID and the device id, for example "A" and device
            // 3 give "A_3", so simultaneous devices get separate entries.
            string UID = string.Concat(this.UID, "_", id.ToString());
            string tag = string.Empty;
            InkCanvasEx currentCanvas = null;

            // A clone is used so per-stroke width, height and colour changes leave the canvas
            // defaults untouched.
            DrawingAttributes da = inkCanvas.DefaultDrawingAttributes.Clone();
            PointerDeviceBase pointerDevice = e.Device as PointerDeviceBase;

            FrameworkElement source = e.OriginalSource as FrameworkElement;
            // A press on the ScrollViewerElements background counts as the control layer, so no
            // page element is looked up under it.
            bool controlLayer = (source?.Name) == "ScrollViewerElements";

            if (!IsWhiteboard)
            {
                currentCanvas = inkCanvas;
            }
            else if (ApplicationManager.Default.DrawingType == DravoVo.Utils.DrawingType.OnlyPens)
            {
                ListBoxItem selectedLBItem = null;
                if (!controlLayer && SelectedPageElement != null)
                {
                    selectedLBItem = (e.OriginalSource as DependencyObject)?.FindRecursiveParent<ListBoxItem>(item => e.IsOverElement(item), 1000, false);
                }
                // In pens-only mode only the already selected element can be drawn on; touching
                // another element's item is treated as touching no element.
                if (selectedLBItem != null && (selectedLBItem.DataContext as InkPageElement) != SelectedPageElement)
                {
                    selectedLBItem = null;
                }

                InkCanvasEx selectedLBCanvas = selectedLBItem?.FindRecursiveChild<InkCanvasEx>(c => (c.DataContext as InkPageElement) != null, 1000, false);

                // In pens-only mode, touch never draws; it only clears or keeps the selection.
                // A device that is not a pointer device is not treated as touch here.
                if (pointerDevice?.PointerType == PointerType.Touch)
                {
                    if (!fullScreenOverlay.IsVisible && selectedLBCanvas == null)
                    {
                        SelectedPageElement = null;
                    }
                    return;
                }

                // Pen width and height are divided by the element's scale so the stroke keeps its
                // on-screen size, for example width 4 at ScaleX 2 becomes 2 in the element's own
                // units.
                if (selectedLBCanvas != null && (selectedLBCanvas.DataContext as InkPageElement).CanDrawOver)
                {
                    selectedLBItem.UpdateLayout();
                    Transformation2D tf = selectedLBCanvas.GetTransformation2D(mainGrid);
                    da.Width = da.Width / tf.ScaleX;
                    da.Height = da.Height / tf.ScaleY;

                    var selectedPageElement = (selectedLBCanvas.DataContext) as InkPageElement;
                    currentCanvas = selectedLBCanvas;
                    tag = selectedPageElement.Key;
                    SelectedPageElement = selectedPageElement;
                }
                else
                {
                    currentCanvas = inkCanvas;
                    if (!fullScreenOverlay.IsVisible)
                    {
                        SelectedPageElement = null;
                    }
                }
            }
            else
            {
                // Here any enclosing ListBoxItem counts as touched, with no filter on its data.
                ListBoxItem elementTouched = controlLayer
                            ? null
                            : (e.OriginalSource as DependencyObject)?.FindRecursiveParent<ListBoxItem>(null, 1000, false);

                InkCanvasEx touchedElementCanvas = elementTouched?.FindRecursiveChild<InkCanvasEx>(c => (c.DataContext as InkPageElement) != null, 1000, false);

                // Outside FullDraw, a press only updates the selection and never starts a stroke.
                if (this.WhiteboardState != WhiteboardState.FullDraw)
                {
                    if (!fullScreenOverlay.IsVisible && touchedElementCanvas == null)
                    {
                        SelectedPageElement = null;
                    }
                    return;
                }

                if (touchedElementCanvas != null && (touchedElementCanvas.DataContext as InkPageElement).CanDrawOver)
                {
                    elementTouched.UpdateLayout();
                    Transformation2D tf = touchedElementCanvas.GetTransformation2D(mainGrid);
                    da.Width = da.Width / tf.ScaleX;
                    da.Height = da.Height / tf.ScaleY;

                    var touchedPageElement = (touchedElementCanvas.DataContext) as InkPageElement;
                    currentCanvas = touchedElementCanvas;
                    tag = touchedPageElement.Key;
                    SelectedPageElement = touchedPageElement;
                }
                else
                {
                    currentCanvas = inkCanvas;
                    if (!fullScreenOverlay.IsVisible)
                    {
                        SelectedPageElement = null;
                    }
                }
            }

            // While the full-screen overlay is shown, ink goes only to element canvases, never to
            // the main inkCanvas.
            if (fullScreenOverlay.IsVisible && currentCanvas == inkCanvas)
            {
                return;
            }

            // The mode follows the main inkCanvas editing mode: Ink gives Draw and every other
            // mode gives Erase.
            DrawingDetail inkCanvasProperties = new DrawingDetail()
            {
                DrawingAttributes = da,
                Mode = inkCanvas.EditingMode == InkCanvasEditingMode.Ink ? StrokeMode.Draw : StrokeMode.Erase,
                InkCanvas = currentCanvas,
                Tag = tag
            };

            // The eraser end of a pointer device forces Erase with a tip at least 20 wide and
            // high.
            if (pointerDevice != null && pointerDevice.IsEraser)
            {
                inkCanvasProperties.Mode = StrokeMode.Erase;
                inkCanvasProperties.DrawingAttributes.Width = Math.Max(inkCanvasProperties.DrawingAttributes.Width, 20);
                inkCanvasProperties.DrawingAttributes.Height = Math.Max(inkCanvasProperties.DrawingAttributes.Height, 20);
            }

            SmartData data = (pointerDevice?.RawData) as SmartData;
            if (data != null)
            {
                // A big eraser forces a tip of at least 120, so width 4 becomes 120 while width
                // 150 stays 150; a normal eraser uses a minimum of 20.
                if (data.IsBigEraser)
                {
                    inkCanvasProperties.Mode = StrokeMode.Erase;
                    inkCanvasProperties.DrawingAttributes.Width = Math.Max(inkCanvasProperties.DrawingAttributes.Width, 120);
                    inkCanvasProperties.DrawingAttributes.Height = Math.Max(inkCanvasProperties.DrawingAttributes.Height, 120);
                }
                else if (data.IsEraser)
                {
                    inkCanvasProperties.Mode = StrokeMode.Erase;
                    inkCanvasProperties.DrawingAttributes.Width = Math.Max(inkCanvasProperties.DrawingAttributes.Width, 20);
                    inkCanvasProperties.DrawingAttributes.Height = Math.Max(inkCanvasProperties.DrawingAttributes.Height, 20);
                }
                else
                {
                    string penKey = string.Concat("SMT-", data.ID.ToString());
                    Color SelectedColor;
                    // A "SMT-Default" colour overrides every pen and is copied under this pen's
                    // key; without it the pen's stored colour is used, and failing that the colour
                    // reported by the device.
                    if (currentPensColors.ContainsKey("SMT-Default"))
                    {
                        SelectedColor = currentPensColors["SMT-Default"];
                        currentPensColors.AddOrUpdate(penKey, SelectedColor, null);
                    }
                    else if (currentPensColors.ContainsKey(penKey))
                    {
                        SelectedColor = currentPensColors[penKey];
                    }
                    else
                    {
                        SelectedColor = data.Color;
                    }
                    inkCanvasProperties.DrawingAttributes.Color = SelectedColor;
                }
            }

            App app = (App)Application.Current;
            // On Smart6000 and Smart7000 devices the default colour is removed after one press, so
            // later presses from the same pen use the colour copied under its own key.
            if (app.TouchDeviceType == TouchDeviceType.Smart6000 || app.TouchDeviceType == TouchDeviceType.Smart7000)
            {
                currentPensColors.TryRemove("SMT-Default", out Color c1);
            }

            // Any earlier entry under the same device key is replaced by this press's details.
            this.drawingDetails.AddOrUpdate(UID, inkCanvasProperties, null);
            StrokeData strokeData = new StrokeData();
            strokeData.UID = UID;
            strokeData.State = StrokeState.Down;
            // The point is taken relative to the target canvas and sent with that canvas's render
            // size.
            strokeData.Point = e.GetPosition(inkCanvasProperties.InkCanvas);
            strokeData.Size = inkCanvasProperties.InkCanvas.RenderSize;
            strokeData.Mode = inkCanvasProperties.Mode;
            strokeData.DrawingAttributes = inkCanvasProperties.DrawingAttributes;
            // Devices that are not pointer devices get a fixed pressure factor of 0.5.
            strokeData.PressureFactor = (pointerDevice != null) ? pointerDevice.PressureFactor : 0.5f;
            strokeData.Tag = tag;
            StrokeData strokeData2 = strokeData;
            inkCanvasProperties.InkCanvas.DrawData(strokeData2);

            if (IsWhiteboard)
            {
                // Whiteboard strokes are published with the current page key so other listeners
                // can replay the Down event.
                Messenger.Default.Notify("AppPageDraw", new object[] { CurrentWhiteboardPageKey, strokeData2 });
            }
            // Marking the event handled stops further handling of this press once a stroke has
            // started.
            e.Handled = true;
        }
    }
}
