using System.Windows;

namespace DravoVo
{
    /// <summary>
    /// One tile of a level of a MultiScaleImage: its image file and where it sits in the level.
    /// </summary>
    public class Tile
    {
        public string Path { get; set; }

        public Size Size { get; set; }

        public Point Point { get; set; }
    }
}
