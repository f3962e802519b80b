/*
 * Bundles WPF ink drawing attributes with a stroke mode, a target canvas and a text tag, as
 * read-write properties that store values without any checks.
 */
using System.Windows.Controls;
using System.Windows.Ink;

namespace DravoVo
{
   public class DrawingDetail
    {
        private DrawingAttributes drawingAttributes;
        private StrokeMode mode;
        private InkCanvasEx  _inkCanvas;
        private string _tag;

        /// <summary>
        /// Stores the given instance itself, so later edits to that attributes object also show
        /// here.
        /// </summary>
        public DrawingAttributes DrawingAttributes { get => drawingAttributes; set => drawingAttributes = value; }
        public StrokeMode Mode { get => mode; set => mode = value; }
        public InkCanvasEx InkCanvas { get => _inkCanvas; set => _inkCanvas = value; }

        public string Tag { get => _tag; set => _tag = value; }
    }
}
