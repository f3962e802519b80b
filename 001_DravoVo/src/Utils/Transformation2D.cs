/*
 * Holds rotation, offset and scale and builds a WPF Matrix from them; the scales default to 1, so
 * a new instance gives the identity.
 */
using System.Windows.Media;

namespace DravoVo.Utils
{
    public class Transformation2D 
    {
        #region public properties
        public double Rotation { get => _rotation; set => _rotation = value; }
        public double X { get => _x; set => _x = value; }
        public double Y { get => _y; set => _y = value; }
        public double ScaleX { get => _scaleX; set => _scaleX = value; }
        public double ScaleY { get => _scaleY; set => _scaleY = value; }
        #endregion

        #region public methods
        public Matrix ToMatrix()
        {
            var m = new Matrix();
            m.Translate(X, Y);
            // Matrix methods append, so scaling is centred on (X, Y), where the translate moved
            // the origin; with X=10, Y=0 and ScaleX=2 the origin stays at (10, 0).
            m.ScaleAt(ScaleX, ScaleY, X, Y);
            m.Rotate(Rotation);
            return m;
        }

        public override bool Equals(object obj)
        {
            if (obj == null || GetType() != obj.GetType())
                return false;

            // Equality follows the hash of the formatted string below, so instances with the same
            // five values compare equal.
            return GetHashCode() == ((Transformation2D)obj).GetHashCode();
        }

        public override int GetHashCode()
        {
            return string.Format("Rotation:{0}, X:{1}, Y:{2}, ScaleX:{3}, ScaleY:{4}", Rotation,
                                 X, Y, ScaleX, ScaleY).GetHashCode();
        }
        #endregion

        #region private data
        private double _rotation;
        private double _x;
        private double _y;
        private double _scaleX=1.0;
        private double _scaleY=1.0;
        #endregion
    }
}
