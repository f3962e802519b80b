/*
 * Bundles a WPF Geometry with a Thickness margin into one value type, which LauncherItem looks up
 * by its IconKey and exposes as Icon.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;

namespace DravoVo.Utils
{
    public struct LauncherIcon
    {
        private Geometry _geometry;
        private Thickness _margin;

        public Geometry Geometry
        {
            get { return _geometry; }
            set { _geometry = value; }
        }

        public Thickness Margin
        {
            get { return _margin; }
            set { _margin = value; }
        }
    }
}
