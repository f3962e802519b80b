/*
 * A tab item that selects itself only after a short, nearly still click. A press records the
 * screen position and time instead of running the base handler, each move keeps the farthest drift
 * measured by GetDistance, and a release replays the base press handler.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DravoVo.Utils;

namespace DravoVo {
  public class MyTabItem: TabItem {
    Point startPoint;
    double maxMovement;

    DateTime startTime = DateTime.Now;
    bool isDown;

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e) {
      // Presses on child content of a tab that is already selected go straight to the base handler
      // without starting tracking.
      if (e.Source != this && IsSelected) {
        base.OnMouseLeftButtonDown(e);
        return;
      }
      try {
        startPoint = PointToScreen(e.GetPosition(this));
        maxMovement = 0;
        startTime = DateTime.Now;
        isDown = true;
      }
      catch { }
    }

    protected override void OnMouseMove(MouseEventArgs e) {
      if (isDown) {
        try {
          Point point2 = PointToScreen(e.GetPosition(this));
          maxMovement = Math.Max(maxMovement, this.startPoint.GetDistance(point2));
        }
        catch { }
      }
      base.OnMouseMove(e);
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e) {
      // For example, a drift of 25 units or a hold of 1600 ms skips selection.
      if (isDown && maxMovement < 20.0) {
        TimeSpan duration = DateTime.Now - startTime;
        if (duration.TotalMilliseconds < 1500) {
          base.OnMouseLeftButtonDown(e);
        }
      }
      isDown = false;
      base.OnMouseLeftButtonUp(e);
    }
  }
}
