/*
 * An InkCanvas that builds ink from stroke samples passed in as StrokeData, keyed by a UID so
 * several contacts can draw or erase at once. Drawing samples collect in a BezierStroke per UID,
 * and each Down or Move adds a Stroke made from the current bezier points. Erase samples feed an
 * incremental hit tester per UID, whose hits swap strokes for their remaining fragments. An Up
 * sample, or ClearData, drops the per-UID state. The whole stroke set can be loaded and saved as
 * ISF bytes or as SimpleStroke lists.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using SOLRITRA.Core.Entities;

namespace SOLRITRA.Core.Controls
{
    public class InkCanvasEx : InkCanvas
    {
        /// <summary>
        /// One BezierStroke per UID that is still drawing, so separate contacts build separate
        /// strokes.
        /// </summary>
        private readonly ConcurrentDictionary<string, BezierStroke> multiTouchPoints;

        /// <summary>
        /// One hit tester per UID that is still erasing; each one is subscribed to OnStrokeHit
        /// while it is stored here.
        /// </summary>
        private readonly ConcurrentDictionary<string, IncrementalStrokeHitTester> multiTouchErasers;

        public InkCanvasEx()
        {
            multiTouchPoints = new ConcurrentDictionary<string, BezierStroke>();
            multiTouchErasers = new ConcurrentDictionary<string, IncrementalStrokeHitTester>();
        }

        /// <summary>
        /// Sizing, measuring and arranging here gives RenderSize a value even outside a visual
        /// tree, and OnStrokeData passes that value to data.Resize.
        /// </summary>
        public InkCanvasEx(Size size)
        {
            multiTouchPoints = new ConcurrentDictionary<string, BezierStroke>();
            multiTouchErasers = new ConcurrentDictionary<string, IncrementalStrokeHitTester>();

            this.Width = size.Width;
            this.Height = size.Height;
            this.Measure(size);
            this.Arrange(new Rect(size));
        }

        public void OnStrokeData(StrokeData data)
        {
            try
            {
                // Runs before data.Point is read, so every branch below sees the resized point.
                data.Resize(RenderSize);

                if (data.Mode == StrokeMode.Draw)
                {
                    if (data.State == StrokeState.Down || data.State == StrokeState.Move)
                    {
                        //对每一次笔触新开的笔迹做单独的处理
                        BezierStroke multiTouchPoint;
                        if (!multiTouchPoints.TryGetValue(data.UID, out multiTouchPoint))
                        {
                            multiTouchPoint = new BezierStroke();
                            // The update delegate returns this new stroke, so if another caller
                            // has added one under the same UID in the meantime, this one replaces
                            // it.
                            multiTouchPoints.AddOrUpdate(data.UID, multiTouchPoint, (k, c) => multiTouchPoint);
                        }

                        var stylusPoint = new StylusPoint(data.Point.X, data.Point.Y, data.PressureFactor);
                        multiTouchPoint.AddItem(stylusPoint);

                        var pointCollection = multiTouchPoint.GetBezierPointCollection();
                        // Each Down or Move sample adds a new Stroke from the full current point
                        // collection.
                        DrawPointsToInkPresenter(data.UID, pointCollection, data.DrawingAttributes);
                    }
                    else if (data.State == StrokeState.Up)
                    {
                        BezierStroke multiTouchPoint;
                        // An Up for a UID with no earlier Down or Move finds nothing and draws
                        // nothing.
                        if (multiTouchPoints.TryRemove(data.UID, out multiTouchPoint))
                        {
                            var pointCollection = multiTouchPoint.GetLastBezierPointCollection();
                            // The collection initializer copies the last bezier points into a new
                            // StylusPointCollection.
                            DrawPointsToInkPresenter(data.UID, new StylusPointCollection { pointCollection }, data.DrawingAttributes);
                        }
                    }
                }
                else if (data.Mode == StrokeMode.Erase)
                {
                    if (data.State == StrokeState.Down || data.State == StrokeState.Move)
                    {
                        IncrementalStrokeHitTester multiTouchEraser;
                        if (!multiTouchErasers.TryGetValue(data.UID, out multiTouchEraser))
                        {
                            // The eraser's ellipse takes its size from the sample's
                            // DrawingAttributes width and height.
                            multiTouchEraser = Strokes.GetIncrementalStrokeHitTester(new EllipseStylusShape(data.DrawingAttributes.Width, data.DrawingAttributes.Height));
                            multiTouchEraser.StrokeHit += OnStrokeHit;

                            // If another tester was stored under this UID in the meantime, it is
                            // unsubscribed before it is replaced, so it can no longer change
                            // Strokes.
                            multiTouchErasers.AddOrUpdate(data.UID, multiTouchEraser, (k, c) =>
                            {
                                c.StrokeHit -= OnStrokeHit;
                                return multiTouchEraser;
                            });
                        }

                        // AddPoint raises StrokeHit for each stroke the eraser path crosses, which
                        // runs OnStrokeHit.
                        multiTouchEraser.AddPoint(data.Point);
                    }
                    else if (data.State == StrokeState.Up)
                    {
                        if (multiTouchErasers.TryRemove(data.UID, out var eraser))
                        {
                            // Unsubscribing on release keeps a finished tester from touching
                            // Strokes later.
                            eraser.StrokeHit -= OnStrokeHit;
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// GetPointEraseResults gives the pieces of the hit stroke left outside the eraser path.
        /// The stroke is replaced by those pieces, so a stroke that is fully covered simply
        /// disappears.
        /// </summary>
        private void OnStrokeHit(object sender, StrokeHitEventArgs e)
        {
            StrokeCollection hits = e.GetPointEraseResults();
            Strokes.Remove(e.HitStroke);
            Strokes.Add(hits);
        }

        private void DrawPointsToInkPresenter(string key, StylusPointCollection points, DrawingAttributes drawingAttributes)
        {
            // A null collection adds nothing.
            if (points == null)
            {
                return;
            }

            var stroke = new Stroke(points, drawingAttributes);
            Strokes.Add(stroke);
        }

        /// <summary>
        /// The filter is a UID prefix, and a null or empty filter clears every entry. Keys are
        /// copied with ToList before removal. Only in-progress state is dropped; strokes already
        /// drawn stay in Strokes.
        /// </summary>
        public void ClearData(string filter = null)
        {
            if (!string.IsNullOrEmpty(filter))
            {
                multiTouchPoints.Keys.Where(k => k.StartsWith(filter)).ToList().ForEach(k => multiTouchPoints.TryRemove(k, out var point));
                multiTouchErasers.Keys.Where(k => k.StartsWith(filter)).ToList().ForEach(k =>
                {
                    if (multiTouchErasers.TryRemove(k, out var eraser))
                    {
                        eraser.StrokeHit -= OnStrokeHit;
                    }
                });
            }
            else
            {
                multiTouchPoints.Keys.ToList().ForEach(k => multiTouchPoints.TryRemove(k, out var point));
                multiTouchErasers.Keys.ToList().ForEach(k =>
                {
                    if (multiTouchErasers.TryRemove(k, out var eraser))
                    {
                        eraser.StrokeHit -= OnStrokeHit;
                    }
                });
            }
        }

        public void SetStrokes(byte[] data)
        {
            // Null data gives an empty canvas.
            if (data == null)
            {
                Strokes = new StrokeCollection();
                return;
            }

            using (var stream = new MemoryStream(data))
            {
                // The bytes are read as ISF and replace the Strokes object rather than being added
                // to it.
                Strokes = new StrokeCollection(stream);
            }
        }

        public void SetStrokes(System.Collections.Generic.List<SimpleStroke> strokes)
        {
            // The existing collection is cleared in place, so a null list leaves the canvas empty.
            Strokes.Clear();

            strokes?.ForEach(s => { Strokes.Add((Stroke)s); });
        }

        public byte[] GetBytesStrokes()
        {
            byte[] data = null;

            UpdateLayout();
            using (MemoryStream stream = new MemoryStream())
            {
                Strokes.Save(stream);
                data = stream.ToArray();
            }

            return data;
        }

        public System.Collections.Generic.List<SimpleStroke> GetSimpleStrokes()
        {
            var strokes = Strokes;
            // Each stroke goes through the explicit conversion to SimpleStroke, and a null Strokes
            // yields null.
            return strokes?.Select(s => (SimpleStroke)s).ToList();
        }
    }
}
