/*
 * Supplies event data for a routed bounds-change notification and smooths stylus input into
 * quadratic Bézier pieces. BezierStroke keeps only the three newest points. A caller adds each
 * incoming point with AddItem, then calls GetBezierPointCollection to get the next piece, and
 * after the last point calls GetLastBezierPointCollection to reach it. Each piece runs from the
 * midpoint of the older pair to the midpoint of the newer pair, so consecutive pieces meet end to
 * end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Input;
using Windows.Devices.Input;

namespace DravoVo.Utils
{
    /// <summary>
    /// Carries an element's new layout bounds together with the bounds and identity of the nearest
    /// parent that clips it; the properties are plain stored values with no checks.
    /// </summary>
    public class BoundsChangedEventArgs : RoutedEventArgs
    {
        #region Private Fields
        private FrameworkElement _clipParent;
        private Rect _clipParentBounds;
        private Rect _bounds;
        #endregion Private Fields

        #region Public Properties
        /// <summary>
        /// The immediate parent that enforces clip bounds.
        /// </summary>
        public FrameworkElement ClipParent
        {
            get { return this._clipParent; }
            set { this._clipParent = value; }
        }

        /// <summary>
        /// The bounds of the element's clip parent, if any.
        /// </summary>
        public Rect ClipParentBounds
        {
            get { return this._clipParentBounds; }
            set { this._clipParentBounds = value; }
        }

        /// <summary>
        /// Layout bounds of the element.
        /// </summary>
        public Rect Bounds
        {
            get { return this._bounds; }
            set { this._bounds = value; }
        }
        #endregion Public Properties

        #region Public Ctor
        /// <summary>
        /// Empty constructor.
        /// </summary>
        public BoundsChangedEventArgs()
        { }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="routedEvent">The event to raise</param>
        /// <param name="bounds">The new bounds</param>
        /// <param name="clipParentBounds">
        /// Effective clip parent bounds, to represent layout if parents are clipped.
        /// </param>
        /// <param name="clipParent">The immediate parent that enforces clip bounds</param>
        public BoundsChangedEventArgs(RoutedEvent routedEvent, Rect bounds, Rect clipParentBounds, FrameworkElement clipParent)
            : base(routedEvent)
        {
            this.Bounds = bounds;
            this.ClipParentBounds = clipParentBounds;
            this.ClipParent = clipParent;
        }
        #endregion Public Ctor
    }
    public class BezierStroke
    {
        #region Private Fields

        /// <summary>
        /// Sliding window of the newest input points, oldest first; AddItem holds it at no more
        /// than three entries.
        /// </summary>
        private readonly List<StylusPoint> points;
        #endregion

        #region Public Properties
        public List<StylusPoint> Items
        {
            get { return this.points; }
        }
        #endregion
        #region Public Ctor
        public BezierStroke()
        {
            //Initialize instances
            this.points = new List<StylusPoint>();
        }
        #endregion

        #region Public Methods
        public void AddItem(StylusPoint point)
        {
            this.Items.Add(point);

            // Dropping the oldest entry keeps the window at three, so once three points have
            // arrived the curve code below always reads indexes 0, 1 and 2.
            if (this.Items.Count > 3)
                this.Items.RemoveAt(0);
        }

        /// <summary>
        /// Returns null for no points, the single point for one, and the first point plus the
        /// midpoint for two. Otherwise it returns a sampled curve from one midpoint to the next,
        /// with the middle point as control.
        /// </summary>
        public StylusPointCollection GetBezierPointCollection()
        {
            StylusPoint endPoint1;
            StylusPoint endPoint2;
            StylusPoint controlPoint;//Point to determine the inflection of the curve
            StylusPoint[] collection;

            if (this.Items.Count <= 0)
                return null;
            if (this.Items.Count == 1)
            {
                StylusPointCollection result1 = new StylusPointCollection();

                result1.Add(this.Items[0]);
                return result1;

            }
            if (this.Items.Count == 2)
            {
                StylusPointCollection result1 = new StylusPointCollection();
                result1.Add(this.Items[0]);
                result1.Add(GetMidPoint(this.Items[0], this.Items[1]));
                return result1;
            }

            //get endpoints
            endPoint1 = GetMidPoint(this.Items[this.Items.Count - 3], this.Items[this.Items.Count - 2]);
            endPoint2 = GetMidPoint(this.Items[this.Items.Count - 2], this.Items[this.Items.Count - 1]);
            //get inflection point
            controlPoint = this.Items[this.Items.Count - 2];//Control point is at -2 position which will become old end point

            // The segment count grows with the Manhattan distance between the endpoints, so short
            // pieces get few samples. For points (0,0), (10,0), (10,10) the endpoints are (5,0)
            // and (10,5) and len is 10, which is not above 10, so 8 segments are used.
            double len = Math.Abs(endPoint1.X - endPoint2.X) + Math.Abs(endPoint1.Y - endPoint2.Y);
            int segmentNum = 0;
            if (len > 20)
                segmentNum = 20;
            else if (len > 10)
                segmentNum = 12;
            else if (len > 4)
                segmentNum = 8;
            else if (len > 2)
                segmentNum = 4;
            else
                segmentNum = 1;

            // Sample 0 is the start midpoint itself and sample segmentNum lands at t = 1, exactly
            // the end midpoint, so the array holds segmentNum + 1 points.
            double dTemp = 1d / segmentNum;
            collection = new StylusPoint[segmentNum + 1];
            collection[0] = new StylusPoint(endPoint1.X, endPoint1.Y, endPoint1.PressureFactor);
            for (int nT = 1; nT <= segmentNum; nT++)
            {
                double b = nT * dTemp;
                // These are the quadratic Bernstein weights; they are non-negative and sum to 1,
                // so each sample, pressure included, is a blend of the three inputs. In the
                // example above, at t = 0.5 the weights are 0.25, 0.5 and 0.25, and the point is
                // (8.75, 1.25).
                double a = Math.Pow(1 - b, 2);
                //B(t) = a * endPoint1 + b * controlPoint + c * endPoint2 
                double coefficientB = 2 * (1 - b) * b;
                double coefficientC = b * b;

                double x = a * endPoint1.X + coefficientB * controlPoint.X + coefficientC * endPoint2.X;
                double y = a * endPoint1.Y + coefficientB * controlPoint.Y + coefficientC * endPoint2.Y;
                double p = a * endPoint1.PressureFactor + coefficientB * controlPoint.PressureFactor + coefficientC * endPoint2.PressureFactor;
                // Because the weights blend the inputs, the cast pressure stays between the
                // smallest and largest input pressure.
                collection[nT] = new StylusPoint(x, y, (float)p);
            }
           
            return new StylusPointCollection(collection);
        }
        /// <summary>
        /// Closes the stroke: the last regular piece stops at the midpoint of the two newest
        /// points, so this returns that midpoint and the final point; with fewer than two points it
        /// returns null.
        /// </summary>
        public StylusPointCollection GetLastBezierPointCollection()
        {
            if (this.Items.Count >=2)
            {
                StylusPoint lastPoint = this.Items[this.Items.Count - 1];
                StylusPoint controlPoint = this.Items[this.Items.Count - 2];
                StylusPointCollection result1 = new StylusPointCollection();
                result1.Add(GetMidPoint(controlPoint,lastPoint));
                result1.Add(lastPoint);
                return result1;
            }
            return null;
        }
        #endregion

        #region Private Method
        /// <summary>
        /// Averages position and pressure, giving the point halfway along the segment.
        /// </summary>
        private StylusPoint GetMidPoint(StylusPoint pt1, StylusPoint pt2)
        {
            return new StylusPoint((pt1.X + pt2.X) / 2, (pt1.Y + pt2.Y) / 2, (pt1.PressureFactor + pt2.PressureFactor) / 2);
        }
        #endregion Private Method
    }
}
