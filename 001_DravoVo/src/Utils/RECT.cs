/*
 * Edge coordinates of a rectangle, in sequential order for native interop: left, top, right,
 * bottom.
 */
namespace DravoVo.Utils
{
    public struct RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }
}
