/*
 * Handles the window's close and lasso buttons, places the crop-tools popup near the lasso, and
 * keeps editableAreas, the crop areas that the crop buttons replace. OnLassoEdited and
 * CheckIfLassoIsOverMenuTools both anchor the popup at an element's bounds in toolsContainer
 * coordinates, shifted down by cropToolsDiToolbox when allTimeProtocol is set. editableAreas is
 * shared state: each crop button swaps in a new one-entry list, and the magnetic-area path reads
 * its extremes to choose which strokes to move. Pen sizes of existing strokes are rescaled by the
 * canvas render transform when drawing attributes change.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Collections.Generic;
using System.Threading.Tasks;
using DravoVo.Utils;
using System.Windows.Media;
using System.Windows.Threading;
using System.Runtime.Remoting.Contexts;

namespace DravoVo
{
  public partial class LayerWindow : BaseWindow
  {
    private async void OnButtonCloseClick(object sender, RoutedEventArgs e)
    {
      var button = sender as Button;

      //Prevent double clicking on close button
      try
      {
        button.IsHitTestVisible = false;

        await Task.Delay(250);

        // isClosing is read after the 250 ms delay, so if closing has begun the current process is
        // not cleared and StopAsync is not called; any exception is swallowed and the finally
        // re-enables the button.
        if (!this.isClosing)
        {
          DravoVo.Utils.Meeting meeting = DravoVo.Utils.ApplicationManager.Default.CurrentMeeting;
          if (meeting != null)
          {
            meeting.ClearCurrentProcess(true);
          }

          // Awaited, so the button stays disabled until the meeting manager has stopped.
          await ((StartableModuleBase)ClientMeetingManager.Default).StopAsync();
        }
      }
      catch { }
      finally
      {
        button.IsHitTestVisible = true;
      }
    }

    private async void OnLassoButtonClick(object sender, RoutedEventArgs e)
    {
      var element = sender as FrameworkElement;

      try
      {
        // Hit testing stays off for the 300 ms delay, so LassoActive flips at most once per 300 ms
        // however fast the button is clicked.
        element.IsHitTestVisible = false;
        this.LassoActive = !this.LassoActive;
        await Task.Delay(300);
      }
      catch { }
      finally
      {
        element.IsHitTestVisible = true;
      }
    }

    private void OnLassoEdited(object sender, IEnumerable<Point> lassoPoints)
    {
      // A 2x2 eraser is used when any lasso point, mapped from cropOverlay into a visible
      // ListBoxItem's coordinates, lies over that item; otherwise the eraser is 5x5. Hidden items
      // never match.
      if (this.imagesListBox.Items.OfType<ListBoxItem>().Where(item =>
        {
          var itemTransform = this.cropOverlay.TransformToVisual(item);

          return lassoPoints.Any(p =>
            {
              if (!item.IsVisible)
              {
                return false;
              }

              Point pointForElement = itemTransform.Transform(p);

              return item.IsPointOverElement(pointForElement);
            });
        })
        .Any())
      {
        this.drawCanvas.EraserShape = new RectangleStylusShape(2, 2, 0);
      }
      else
      {
        this.drawCanvas.EraserShape = new RectangleStylusShape(5, 5, 0);
      }

      // Extra downward offset for the popup anchor; zero unless allTimeProtocol is set.
      int cropToolsDi = 0;

      if (this.allTimeProtocol)
      {
        cropToolsDi = cropToolsDiToolbox;
      }

      foreach (var item in lassoPoints)
      {
        // Falls back to the menu itself when no inner ContentControl is hit, and skips the point
        // if it is not over the menu either.
        var element = this.menuCropTools.InternalHitTest(item) as ContentControl;

        if (element is null)
        {
          element = this.menuCropTools;

          if (!element.IsPointOverElement(item))
          {
            continue;
          }
        }

        System.Windows.Rect elementPosition = element.GetBounds(this.toolsContainer);

        if (MathExtensions.IsNullOrEmpty(elementPosition))
        {
          continue;
        }

        // Bottom centre of the element plus the offset: bounds X=100, Y=40, W=60, H=20 with offset
        // 0 give (130, 60). ShowAtPoint is called once for each qualifying point.
        this.menuCropTools.ShowAtPoint(new Point(elementPosition.X + elementPosition.Width / 2, elementPosition.Y + elementPosition.Height + cropToolsDi), PopupPosition.CenterBottom);
      }
    }

    private void OnColorBoxChanged(object sender, ColorSelectionChangedEventArgs e)
    {
    }

    #region Crop

    public void CheckIfLassoIsOverMenuTools(IEnumerable<Point> points, Action processAction)
    {
      // Runs only while the crop group is selected; points are walked in order until the first one
      // inside the crop menu.
      if (this.menuTools.gmetaCropGroup.isSelected)
      {
        int cropToolsDi = 0;

        if (this.allTimeProtocol)
        {
          cropToolsDi = cropToolsDiToolbox;
        }

        foreach (var point in points)
        {
          bool isIn = this.menuCropTools.IsPointOverElement(point);

          var element = this.menuCropTools.InternalHitTest(point) as ContentControl;

          if (element is null)
          {
            element = this.menuCropTools;
          }

          System.Windows.Rect elementPosition = element.GetBounds(this.toolsContainer);

          // A point also counts as inside when the menu is visible and a 1x1 rect at the point
          // overlaps the element's bounds.
          if (this.menuCropTools.Visibility == Visibility.Visible &&
              !Rect.Intersect(new Rect(point, new Size(1, 1)), elementPosition).IsEmpty)
          {
            isIn = true;
          }

          if (isIn)
          {
            break;
          }
          else
          {
            // Runs once for each point before the first point that lies inside the menu.
            processAction();

            // Repositions the popup; invoked only on the magnetic path, after any strokes have
            // moved.
            Action da = () =>
            {
              if (!MathExtensions.IsNullOrEmpty(elementPosition))
              {
                this.menuCropTools.ShowAtPoint(new Point(elementPosition.X + elementPosition.Width / 2, elementPosition.Y + elementPosition.Height + cropToolsDi), PopupPosition.CenterBottom);
              }
            };

            if (this.applyMagneticAreasOption.IsChecked == true && this.editableAreas.Any(r => MathExtensions.IsNullOrEmpty(r) == false))
            {
              var transformed = this.cropOverlay
                .TransformToVisual(this.toolsContainer)
                .Transform(point);

              Rect transformedRect = new Rect(transformed.X, transformed.Y, 0, 0);

              List<Rect> inflatedRects = this.editableAreas
                .Where(r => MathExtensions.IsNullOrEmpty(r) == false)
                .Select(rect => rect.Inflate(SensitiveRectSize))
                .ToList();

              // A point outside every non-empty area, each inflated by SensitiveRectSize, returns
              // from the whole method, so later points and da are skipped.
              if (!inflatedRects.Any(r => r.IntersectsWith(transformedRect)))
              {
                return;
              }
              else
              {
                // The limits are the areas' extreme edges shifted by half the overlay size: a
                // minimum Top of 100 with an overlay height of 400 gives offsetTop = -100.
                double offsetTop = this.editableAreas.Min(r => r.Top) - this.cropOverlay.RenderSize.Height / 2;
                double ofsetLeft = this.editableAreas.Min(r => r.Left) - this.cropOverlay.RenderSize.Width / 2;
                double offsetWidth = this.editableAreas.Max(r => r.Right) - this.cropOverlay.RenderSize.Width / 2;
                double offsetHeight = this.editableAreas.Max(r => r.Bottom) - this.cropOverlay.RenderSize.Height / 2;

                // A stroke moves if any stylus point, mapped into toolsContainer and widened by
                // half the pen size plus SensitiveRectSize, crosses any of the four limits. ToList
                // runs every test before the first MoveStroke.
                this.drawCanvas.Strokes
                  .Where(stroke =>
                  {
                    var transform = this.cropOverlay.TransformToVisual(this.toolsContainer);

                    return stroke.StylusPoints
                      .Select(p => new { Point = p, Radius = new Size(stroke.DrawingAttributes.Width / 2, stroke.DrawingAttributes.Height / 2) })
                      .Any(p =>
                        transform.Transform(p.Point).X - p.Radius.Width - SensitiveRectSize < ofsetLeft ||
                        transform.Transform(p.Point).X + p.Radius.Width + SensitiveRectSize > offsetWidth
                        ||
                        transform.Transform(p.Point).Y - p.Radius.Height - SensitiveRectSize < offsetTop ||
                        transform.Transform(p.Point).Y + p.Radius.Height + SensitiveRectSize > offsetHeight);
                  })
                  .ToList()
                  .ForEach(stroke =>
                  {
                    var d2d = stroke.GetTransformation().Transformation2D;

                    this.MoveStroke(stroke, d2d);
                  });
              }

              da();
            }
          }
        }
      }
    }

    /// <summary>
    /// Replaced as a whole by the crop buttons, never edited in place; OnCropSizeButtonClick reads
    /// only its first entry.
    /// </summary>
    private List<Rect> editableAreas = new List<Rect>();

    private void OnCaptureClick(object sender, RoutedEventArgs e)
    {
      this.CaptureImage(sender, drawingImageTransformGroup, totalImageTransformGroup);
    }

    private void OnAdjustToElementsClick(object sender, RoutedEventArgs e)
    {
      Rect overlayArea = this.AdjustCropAreaToElements();

      if (!MathExtensions.IsNullOrEmpty(overlayArea))
      {
        this.editableAreas = new List<Rect>();

        // Stores a zero-size rect at the centre of the adjusted area: an area of (10, 20, 100, 50)
        // gives the point (60, 45), which OnCropSizeButtonClick can later widen.
        this.editableAreas.Add(new Rect(overlayArea.Left + overlayArea.Size.Width / 2, overlayArea.Top + overlayArea.Size.Height / 2, 0, 0));
      }
    }

    private void OnSelectAllClick(object sender, RoutedEventArgs e)
    {
      Rect adjusted = this.AdjustCropAreaToCapture();

      if (!MathExtensions.IsNullOrEmpty(adjusted))
      {
        this.editableAreas = new List<Rect>();

        this.editableAreas.Add(adjusted);
      }
    }

    private void OnMagneticAreasChecked(object sender, RoutedEventArgs e)
    {
    }

    private void OnReturnClick(object sender, RoutedEventArgs e)
    {
      this.ResetCropHistory();
    }

    private void OnCropSizeButtonClick(object sender, SizeInfo e)
    {
      // A null size leaves the areas unchanged, as does an empty or missing first area.
      if (e != null)
      {
        var first = this.editableAreas.FirstOrDefault();

        if (MathExtensions.IsNullOrEmpty(first))
        {
          return;
        }

        // Centred on the first area's X and Y: (60, 45) with SensitiveWidth 40 and SensitiveHeight
        // 20 gives the rect (40, 35) to (80, 55).
        Rect bounds = new Rect(new Point(first.X - e.SensitiveWidth / 2, first.Y - e.SensitiveHeight / 2),
                                        new Point(first.X + e.SensitiveWidth / 2, first.Y + e.SensitiveHeight / 2));

        this.editableAreas = new List<Rect>();

        this.editableAreas.Add(bounds);
      }
    }

    #endregion

    #region Test

    private void OnClearButtonClick(object sender, RoutedEventArgs e)
    {
      this.drawCanvas.Strokes.Clear();
    }

    private void OnDrawingAttributesChanged(object sender, DrawingAttributes value)
    {
      // Each stroke's pen width and height are multiplied by the canvas scale (M11, M22): width 4
      // with M11 = 1.5 becomes 6. A cloned attributes object is assigned back to the stroke.
      Action<Stroke> action = (Stroke s) =>
      {
        var attributes = s.DrawingAttributes.Clone();

        attributes.Width = attributes.Width * this.drawCanvas.RenderTransform.Value.M11;

        attributes.Height = attributes.Height * this.drawCanvas.RenderTransform.Value.M22;

        s.DrawingAttributes = attributes;
      };

      if (this.drawCanvas.Strokes.StrokeCollectionIsEmpty() == false)
      {
        foreach (var stroke in this.drawCanvas.Strokes)
        {
          action.Invoke(stroke);
        }
      }
    }

    #endregion
  }
}
