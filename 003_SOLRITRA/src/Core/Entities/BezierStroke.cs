/*
 * Smooths a live ink stroke by keeping only the last three stylus points and turning them into
 * quadratic Bezier segments. Each new point goes through AddItem, and GetBezierPointCollection
 * then returns the curve from the midpoint of the first two kept points to the midpoint of the
 * last two, with the middle point as control. GetLastBezierPointCollection supplies the final
 * half-segment that ends exactly on the last point. Pressure is interpolated the same way as X and
 * Y.
 */
using System;
using System.Collections.Generic;
using System.Windows.Input;

namespace SOLRITRA.Core.Entities
{
  public class BezierStroke
  {
    public List<StylusPoint> Items { get; private set; }

    public BezierStroke()
    {
      Items = new List<StylusPoint>();
    }

    public void AddItem(StylusPoint point)
    {
      Items.Add(point);

      // Sliding window: only the three newest points stay, so the curve uses local points only.
      while (Items.Count > 3)
        Items.RemoveAt(0);
    }

    public StylusPointCollection GetBezierPointCollection()
    {
      if (Items.Count <= 0)
        return null;
      else if (Items.Count == 1)
      {
        var collection = new StylusPointCollection();
        collection.Add(Items[0]);
        return (collection); ;
      }

      // With two points, the result is the first point and the midpoint of both, which is where
      // the next curve will begin.
      if (Items.Count < 3)
      {
        var collection = new StylusPointCollection();
        collection.Add(Items[0]);
        collection.Add(GetMidPoint(Items[0], Items[1]));
        return (collection);
      }

      var p3 = Items[Items.Count - 1];
      var p2 = Items[Items.Count - 2];
      var p1 = Items[Items.Count - 3];

      var f = GetMidPoint(p1, p2);
      var k = GetMidPoint(p2, p3);
      var m = p2;

      // Point count follows the Manhattan distance between f and k. Over 20 keeps 20 steps; for
      // example, f=(0,0) and k=(5,3) give 8, so 8 steps and 9 points spaced t=1/8 apart.
      var step = 20;
      if (Math.Abs(f.X - k.X) + Math.Abs(f.Y - k.Y) > 20)
      {
      }
      else if (Math.Abs(f.X - k.X) + Math.Abs(f.Y - k.Y) > 10)
        step = 12;
      else if (Math.Abs(f.X - k.X) + Math.Abs(f.Y - k.Y) > 4)
        step = 8;
      else if (Math.Abs(f.X - k.X) + Math.Abs(f.Y - k.Y) > 2)
        step = 4;
      else
        step = 1;

      double T = 1 / (double)step;

      var result = new StylusPoint[step + 1];

      // The first point is f so that consecutive curves join at shared midpoints.
      result[0] = new StylusPoint(f.X, f.Y,f.PressureFactor);

      for (int i = 1; i <= step; i++)
      {
        var t = i * T;


        // Quadratic Bezier weights (1-t)², 2(1-t)t and t², which always sum to 1.
        var ax = Math.Pow((1 - t), 2);
        var bx = 2 * (1 - t) * t;
        var cx = t * t;
        var x = ax * f.X + bx * m.X + cx * k.X;
        var y = ax * f.Y + bx * m.Y + cx * k.Y;
        var z = ax * f.PressureFactor + bx * m.PressureFactor + cx * k.PressureFactor;

        result[i] = new StylusPoint(x, y, (float)z);
      }

      return (new StylusPointCollection(result));
    }
    /// <summary>
    /// Closes the stroke from the midpoint of the last two points to the last point itself; returns
    /// null with fewer than two points.
    /// </summary>
    public StylusPointCollection GetLastBezierPointCollection()
    {
      if (Items.Count < 2)
        return (null);


      var p2 = Items[Items.Count - 2];
      var p3 = Items[Items.Count - 1];
      var collection = new StylusPointCollection();
      collection.Add(GetMidPoint(p2, p3));
      collection.Add(p3);
      return (collection);

    }

    private StylusPoint GetMidPoint(StylusPoint pt1, StylusPoint pt2)
    {
      return (new StylusPoint((pt1.X + pt2.X) / 2, (pt1.Y + pt2.Y) / 2, (pt1.PressureFactor + pt2.PressureFactor) / 2));
    }
  }
}
