// Stand-in for the WinRT value types that System.Runtime.WindowsRuntime projects: Windows.Foundation.Point, Size
// and Rect, and Windows.UI.Color. Each keeps the winmd's field layout (float, or byte for Color), so it can be passed
// to a WinRT call as it is, and shows the members that 001_DravoVo uses.
namespace Windows.Foundation
{
    public struct Point
    {
        private float _x;
        private float _y;

        public Point(double x, double y)
        {
            _x = (float)x;
            _y = (float)y;
        }

        public double X { get => _x; set => _x = (float)value; }
        public double Y { get => _y; set => _y = (float)value; }
    }

    public struct Size
    {
        private float _width;
        private float _height;

        public Size(double width, double height)
        {
            _width = (float)width;
            _height = (float)height;
        }

        public double Width { get => _width; set => _width = (float)value; }
        public double Height { get => _height; set => _height = (float)value; }
    }

    public struct Rect
    {
        private float _x;
        private float _y;
        private float _width;
        private float _height;

        public Rect(double x, double y, double width, double height)
        {
            _x = (float)x;
            _y = (float)y;
            _width = (float)width;
            _height = (float)height;
        }

        public double X { get => _x; set => _x = (float)value; }
        public double Y { get => _y; set => _y = (float)value; }
        public double Width { get => _width; set => _width = (float)value; }
        public double Height { get => _height; set => _height = (float)value; }
        public double Top => _y;
        public double Bottom => _y + _height;
    }
}

namespace Windows.UI
{
    public struct Color
    {
        private byte _a;
        private byte _r;
        private byte _g;
        private byte _b;

        public byte A { get => _a; set => _a = value; }
        public byte R { get => _r; set => _r = value; }
        public byte G { get => _g; set => _g = value; }
        public byte B { get => _b; set => _b = value; }
    }
}
