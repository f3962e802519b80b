/*
 * Holds one recorded stroke sample: a point, the canvas size it was measured against, state, mode,
 * pressure, pen attributes, a timestamp and a tag. Resize rescales the point and the pen to a new
 * canvas size, and Clone gives a copy whose pen attributes are not shared.
 */
using System;
using System.Windows;
using System.Windows.Ink;

namespace DravoVo {
    public class StrokeData {
        private string uid = null;
        /// <summary>
        /// Expressed in the coordinate space given by size, which Resize keeps in step.
        /// </summary>
        private Point pt;
        private Size size;
        private StrokeState state;
        private StrokeMode mode;
        private float pressureFactor = 0.5f;
        private DrawingAttributes drawingAttributes;
        /// <summary>
        /// Stamped when the object is created unless overwritten.
        /// </summary>
        private DateTime time = DateTime.Now;
        private string tag = null;

        public string UID {
            get { return uid; }
            set { uid = value; }
        }

        public Point Point {
            get { return pt; }
            set {
                pt = value;
            }
        }

        public Size Size {
            get { return size; }
            set { size = value; }
        }

        public StrokeState State {
            get { return state; }
            set { state = value; }
        }

        public StrokeMode Mode {
            get { return mode; }
            set { mode = value; }
        }

        public float PressureFactor {
            get { return pressureFactor; }
            set {
                pressureFactor = value;
            }
        }

        public DrawingAttributes DrawingAttributes {
            get { return drawingAttributes; }
            set { drawingAttributes = value; }
        }

        public DateTime Time {
            get { return time; }
            set {
                time = value;
            }
        }

        public string Tag {
            get { return tag; }
            set {
                tag = value;
            }
        }

        /// <summary>
        /// oldSize is read before Size is replaced so the ratios use the previous canvas. Example:
        /// old 200x100 to new 400x300 moves point (50,20) to (100,60) and turns a 2x2 pen into 4x6.
        /// </summary>
        public void Resize(Size newSize) {
            Size oldSize = Size;
            Size = newSize;
            Point = new Point(Point.X * newSize.Width / oldSize.Width, Point.Y * newSize.Height / oldSize.Height);
            DrawingAttributes.Width = DrawingAttributes.Width * newSize.Width / oldSize.Width;
            DrawingAttributes.Height = DrawingAttributes.Height * newSize.Height / oldSize.Height;
        }

        /// <summary>
        /// DrawingAttributes is cloned so that changing the copy's pen leaves the original
        /// unchanged; the other members are value types or strings.
        /// </summary>
        public StrokeData Clone() {
            return new StrokeData {
                UID = UID,
                Point = Point,
                Size = Size,
                State = State,
                Mode = Mode,
                PressureFactor = PressureFactor,
                DrawingAttributes = (DrawingAttributes)DrawingAttributes.Clone(),
                Time = Time,
                Tag = Tag,
            };
        }
    }
}
