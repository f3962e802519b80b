using System;
using System.Windows;

namespace DravoVo.TouchUtils
{
    /// <summary>
    /// Wraps one raw pointer message; the handle passed in is resolved to its HwndSource on each
    /// access, not stored as one.
    /// </summary>
    public class PointerEventArgs : EventArgs
    {
        private readonly IntPtr handle;
        private POINTER_INFO pointerInfo;
        private Size size;
        private bool handled;
        private bool isEraser;
        private uint orientation;
        private float pressureFactor;
        private object rawData;

        internal PointerEventArgs(IntPtr hwd)
        {
            handle = hwd;
        }

        /// <summary>
        /// Looked up again on every read, so it reflects whichever source owns the handle at that
        /// moment.
        /// </summary>
        public System.Windows.Interop.HwndSource HwndSource => System.Windows.Interop.HwndSource.FromHwnd(handle);

        public POINTER_INFO PointerInfo
        {
            get => pointerInfo;
            set => pointerInfo = value;
        }

        public Size Size
        {
            get => size;
            set => size = value;
        }

        /// <summary>
        /// Indicates whether the event has been processed.
        /// </summary>
        public bool Handled
        {
            get => handled;
            set => handled = value;
        }

        /// <summary>
        /// returns true if the POINTER_FLAGS has the primary flag
        /// </summary>
        public bool IsPrimary => PointerInfo.PointerFlags.HasFlag(POINTER_FLAGS.PRIMARY);

        /// <summary>
        /// returns if the eraser tool is used
        /// </summary>
        public bool IsEraser
        {
            get => isEraser;
            set => isEraser = value;
        }

        /// <summary>
        /// Returns the time this event occurred.
        /// </summary>
        public DateTime Time => DateTime.Now - TimeSpan.FromMilliseconds(unchecked((uint)Environment.TickCount - (uint)PointerInfo.Time));

        /// <summary>
        /// Returns the unique identifier for the pointer contact.
        /// </summary>
        public Int32 PointerID => PointerInfo.PointerID;

        /// <summary>
        /// Any pointer input type other than pen, touch or mouse maps to Unknown.
        /// </summary>
        public PointerType PointerType
        {
            get
            {
                if (PointerInfo.pointerType == POINTER_INPUT_TYPE.PT_PEN) return PointerType.Pen;
                if (PointerInfo.pointerType == POINTER_INPUT_TYPE.PT_TOUCH) return PointerType.Touch;
                if (PointerInfo.pointerType == POINTER_INPUT_TYPE.PT_MOUSE) return PointerType.Mouse;
                return PointerType.Unknown;
            }
        }

        /// <summary>
        /// Returns the orientation of the digitizer pen in relation to the default
        /// Y axis tilt angle with 0-359 degrees of counterclockwise rotation.
        /// </summary>
        public uint Orientation
        {
            get => orientation;
            set => orientation = value;
        }

        /// <summary>
        /// Returns a factor between 0 and 1 that indicates intensity of an
        /// interaction of a pointer device.
        /// </summary>
        public float PressureFactor
        {
            get => pressureFactor;
            set => pressureFactor = value;
        }

        /// <summary>
        /// Gets the raw data from the event.
        /// </summary>
        public object RawData
        {
            get => rawData;
            set => rawData = value;
        }

        /// <summary>
        /// Returns the location of the pointer device relative to the window.
        /// </summary>
        public Point Location
        {
            get
            {
                // The cast throws if the root visual is not a Window; PtPixelLocation is in screen
                // pixels, so PointFromScreen converts it into window coordinates.
                Window w = (Window)HwndSource.RootVisual;
                Point p = new Point(PointerInfo.PtPixelLocation.X, PointerInfo.PtPixelLocation.Y);
                return w.PointFromScreen(p);
            }
        }
    }
}
