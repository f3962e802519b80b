// Stand-in for SharpVectors (not served): only what 001_DravoVo's SVG image (SVGImageEx) calls. FileSvgReader reads
// the SVG with the served Svg package, which draws it to a bitmap; the drawing is that bitmap at the document's
// size. SvgDrawingCanvas is a canvas that shows the drawing it is given.
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Svg;

namespace SharpVectors.Renderers.Wpf
{
    public class WpfDrawingSettings
    {
        public bool IgnoreRootViewbox { get; set; }
        public bool IncludeRuntime { get; set; }
        public bool TextAsGeometry { get; set; }
        public bool OptimizePath { get; set; }
        public bool EnsureViewboxSize { get; set; }
        public CultureInfo CultureInfo { get; set; }
    }
}

namespace SharpVectors.Converters
{
    using SharpVectors.Renderers.Wpf;

    public sealed class FileSvgReader : System.IDisposable
    {
        /// <summary>The settings tune SharpVectors' own renderer; the Svg package draws with its defaults.</summary>
        public FileSvgReader(WpfDrawingSettings settings)
        {
        }

        /// <summary>Reads an SVG document from the stream; the drawing holds it rendered at its own size.</summary>
        public DrawingGroup Read(Stream stream)
        {
            var document = SvgDocument.Open<SvgDocument>(stream);
            using (var bitmap = document.Draw())
            using (var png = new MemoryStream())
            {
                bitmap.Save(png, System.Drawing.Imaging.ImageFormat.Png);
                png.Position = 0;
                var image = BitmapFrame.Create(png, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                var drawing = new DrawingGroup();
                drawing.Children.Add(new ImageDrawing(image, new Rect(0, 0, bitmap.Width, bitmap.Height)));
                drawing.Freeze();
                return drawing;
            }
        }

        public void Dispose()
        {
        }
    }
}

namespace SharpVectors.Runtime
{
    public class SvgDrawingCanvas : Canvas
    {
        private Drawing drawing;

        public void RenderDiagrams(DrawingGroup drawing)
        {
            this.drawing = drawing;
            InvalidateVisual();
        }

        public void UnloadDiagrams()
        {
            drawing = null;
            InvalidateVisual();
        }

        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);
            if (drawing != null)
                dc.DrawDrawing(drawing);
        }
    }
}
