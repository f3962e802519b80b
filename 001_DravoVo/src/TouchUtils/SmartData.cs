/*
 * Holds a color, two eraser flags and an ID as independent read-write properties, with no
 * validation or link between them.
 */
using System.Windows.Media;

namespace DravoVo.TouchUtils
{
    public class SmartData
    {
        /// <summary>
        /// Starts as black until Color is set; the flags start false and ID zero.
        /// </summary>
        private Color _color = Colors.Black;
        private bool _isEraser;
        private bool _isBigEraser;
        private int _id;

        public Color Color
        {
            get => _color;
            set => _color = value;
        }

        public bool IsEraser
        {
            get => _isEraser;
            set => _isEraser = value;
        }

        public bool IsBigEraser
        {
            get => _isBigEraser;
            set => _isBigEraser = value;
        }

        public int ID
        {
            get => _id;
            set => _id = value;
        }
    }
}
