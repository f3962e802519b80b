using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using SharpVectors.Converters;
using SharpVectors.Renderers.Wpf;
using SharpVectors.Runtime;

using DravoVo.Utils;

namespace DravoVo
{
    public class SVGImageEx : Viewbox
    {
        public event EventHandler SourceLoaded;
        public event EventHandler SourceError;

        public static readonly DependencyProperty UriSourceProperty;

        private CancellationTokenSource sourceCTS;

        private bool _ignoreRootViewbox = true;

        private SvgDrawingCanvas _drawingCanvas;

        private DrawingGroup _svgDrawing;


        private bool _isAutoSized;

        private bool _autoSize;

        private bool _textAsGeometry = false;

        private bool _includeRuntime = true;

        private bool _optimizePath = true;

        public Uri UriSource
        {
            get { return (Uri)GetValue(UriSourceProperty); }
            set { SetValue(UriSourceProperty, value); }
        }

        private static void OnUriSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((SVGImageEx)d).LoadImageAsync();
        }

        /// <summary>
        /// Gets or sets a value indicating whether the root viewbox of the SVG is ignored
        /// when the image is rendered.
        /// </summary>
        public bool IgnoreRootViewbox
        {
            get { return _ignoreRootViewbox; }
            // The new value applies only to the next load and does not reload the current image.
            set
            {
                _ignoreRootViewbox = value;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether WPF layout system automatically 
        /// resizes this object to match the actual size of the SVG.
        /// </summary>
        /// <value>
        /// 	<c>true</c> if automatic re-sizing is enabled; otherwise, <c>false</c>.
        /// </value>
        public bool AutoSize
        {
            get { return _autoSize; }
            set
            {
                _autoSize = value;

                OnAutoSizeChanged();
            }
        }

        /// <summary>
        /// Gets the drawing canvas for the SVG.
        /// </summary>
        /// <value>The drawing canvas as the <see cref="SvgDrawingCanvas"/>.</value>
        public Canvas DrawingCanvas
        {
            get { return _drawingCanvas; }
        }

        /// <summary>
        /// Gets the drawing object for the SVG.
        /// </summary>
        /// <value>The drawing group as the <see cref="DrawingGroup"/>.</value>
        /// <remarks>This data can be used to save the vector image as a XAML file.</remarks>
        public DrawingGroup Drawings
        {
            get { return _svgDrawing; }
        }

        /// <summary>
        /// Gets the SVG actual width and height, in pixels (96 DPI).
        /// </summary>
        /// <value>The image size, including the width and height, as a <see cref="Size"/>.</value>
        public Size ImageSize
        {
            get 
            {
                var drawing = _svgDrawing;

                return drawing != null ? drawing.Bounds.Size : Size.Empty;
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SVGImageEx"/> class.
        /// </summary>
        public SVGImageEx()
            : base()
        {
            _drawingCanvas = new SvgDrawingCanvas();
            this.Child     = _drawingCanvas;
            this.Unloaded += OnUnloaded;
        }

        /// <summary>
        /// Raises the <see cref="E:System.Windows.FrameworkElement.Initialized"/> event. This method is invoked whenever
        /// <see cref="P:System.Windows.FrameworkElement.IsInitialized"/> is set to true internally.
        /// </summary>
        /// <param name="e">The <see cref="T:System.Windows.RoutedEventArgs"/> that contains the event data.</param>
        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);
            // A UriSource set before initialization returns early in LoadImageAsync, so the load
            // happens here.
            LoadImageAsync();
        }

        /// <summary>
        /// Loads UriSource and reports the result through SourceLoaded or SourceError. Every
        /// exception is caught here, because an async void method has no caller to receive one.
        /// </summary>
        private async void LoadImageAsync()
        {
            if (!IsInitialized || UriSource == null)
            {
                return;
            }

            // Each new load cancels the one still pending, so only the latest URI's result reaches
            // the canvas.
            if (sourceCTS != null)
                sourceCTS.TryCancel();
            if (sourceCTS != null)
                sourceCTS.Dispose();

            sourceCTS = new CancellationTokenSource();
            // The token is captured locally so the check in the catch block tests this load's
            // source, even after a newer load replaces sourceCTS.
            var cancellationToken = sourceCTS.Token;

            try
            {
                var imageBytes = await ImageUtils.GetByteFromUriAsync(this.UriSource, cancellationToken);

                string sourceExt = Path.GetExtension(this.UriSource.ToString());
                // Only a ".svgz" extension, in any letter case, selects gzip decoding. The
                // extension is taken from the whole URI text, so ".svgz" must end that text.
                var isGZipCompressed = !string.IsNullOrWhiteSpace(sourceExt) &&
                                       string.Equals(sourceExt, ".svgz",
                                                     StringComparison.OrdinalIgnoreCase);

                using (var stream = new MemoryStream(imageBytes))
                {
                    var settings = new WpfDrawingSettings
                    {
                        IgnoreRootViewbox = this.IgnoreRootViewbox,
                        IncludeRuntime    = this._includeRuntime,
                        TextAsGeometry    = this._textAsGeometry,
                        OptimizePath      = this._optimizePath,
                        EnsureViewboxSize = !this.IgnoreRootViewbox,

                        CultureInfo = new CultureInfo("en-US")
                    };

                    DrawingGroup drawing = null;

                    if (isGZipCompressed)
                    {
                        using (var gzStream = new GZipStream(stream, CompressionMode.Decompress))
                        using (var reader = new FileSvgReader(settings))
                        {
                            drawing = reader.Read(gzStream);
                        }
                    }
                    else
                    {
                        using (var reader = new FileSvgReader(settings))
                        {
                            drawing = reader.Read(stream);
                        }
                    }

                    if (drawing != null)
                    {
                        var bounds = drawing.Bounds;
                        // Only drawings with width and height strictly between 0 and 10000 are
                        // shown. For example, 0 x 50 or 12000 x 300 is skipped, and the previous
                        // drawing stays.
                        if (!(bounds.Width <= 0.0) && !(bounds.Width >= 10000.0) &&
                            !(bounds.Height <= 0.0) && bounds.Height < 10000.0)
                        {
                            OnLoadDrawing(drawing);
                        }
                    }
                }

                // Raised whenever reading did not throw, including when the drawing was null or
                // skipped by the size check.
                if (SourceLoaded != null)
                    SourceLoaded(this, EventArgs.Empty);
            }
            catch (Exception)
            {
                // A failure after this load was cancelled (newer URI or unloaded) is not reported
                // as an error.
                if (cancellationToken.IsCancellationRequested)
                    return;
                if (SourceError != null)
                    SourceError(this, EventArgs.Empty);
            }
        }

        private void OnLoadDrawing(DrawingGroup drawing)
        {
            if (drawing == null || _drawingCanvas == null)
            {
                return;
            }

            // The old diagram, and any size set by auto-sizing, is cleared before the new one is
            // rendered.
            OnUnloadDiagram();

            _drawingCanvas.RenderDiagrams(drawing);

            _svgDrawing = drawing;

            // The element's tooltip is copied at load time only. Later changes are not passed to
            // the canvas.
            _drawingCanvas.ToolTip = ToolTip;

            OnAutoSizeChanged();
        }

        private void OnUnloadDiagram()
        {
            if (_drawingCanvas == null)
            {
                return;
            }

            _drawingCanvas.UnloadDiagrams();

            // Width and Height are reset to automatic only when auto-sizing set them, so sizes set
            // by the user are kept.
            if (_isAutoSized)
            {
                this.Width  = Double.NaN;
                this.Height = Double.NaN;
            }
        }

        protected virtual void OnAutoSizeChanged()
        {
            if (_autoSize)
            {
                // Without a drawing nothing is sized yet. OnLoadDrawing calls this again once one
                // exists.
                if (IsInitialized && _svgDrawing != null)
                {
                    var rect = _svgDrawing.Bounds;
                    if (!rect.IsEmpty)
                    {
                        Width  = rect.Width;
                        Height = rect.Height;
                        _isAutoSized = true;
                    }
                }
            }
            else
            {
                if (_isAutoSized)
                {
                    this.Width  = Double.NaN;
                    this.Height = Double.NaN;
                }
            }
        }

        static SVGImageEx()
        {
            UriSourceProperty = DependencyProperty.Register("UriSource", typeof(Uri), 
                typeof(SVGImageEx), new PropertyMetadata(OnUriSourceChanged));
        }

        private void OnUnloaded(object sx, RoutedEventArgs ex)
        {
            var cts = sourceCTS;
            if (cts != null)
            {
                cts.TryCancel();
            }
            cts = sourceCTS;
            if (cts != null)
            {
                cts.Dispose();
            }
            // Cleared so a later load creates a fresh source instead of using a disposed one.
            sourceCTS = null;
        }
    }
}
