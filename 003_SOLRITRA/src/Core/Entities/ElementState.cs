/*
 * Holds an element's transformation, its own size and its container's size as WPF sizes, its
 * stacking order, state text, current index and fullscreen flag.
 */
using System.Windows;

namespace SOLRITRA.Core.Entities
{
    public class ElementState
    {
        public Transformation2D ManipulationData { get; set; }

        public Size ContainerSize { get; set; }

        public Size Size { get; set; }

        public int ZIndex { get; set; }

        public string State { get; set; }

        public int CurrentIndex { get; set; }

        public bool InFullscreen { get; set; }
    }
}
