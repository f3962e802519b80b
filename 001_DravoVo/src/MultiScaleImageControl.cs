/*
 * Shows a tiled multi-resolution image from a file path: a thumbnail first, stretched as the
 * background of the template's content grid, then tile images for the zoom level that fits the
 * control's on-screen size. Setting Path, loading the control or applying a template runs
 * LoadPathAsync. It tears down the previous state, resolves the file (generating it through
 * ImagesGenerator if it is missing), takes the image from ImagesStorage or loads it, sets Source
 * and starts RenderTiles. RenderTiles fills one canvas per level, named "L<n>", from worker tasks
 * that reach the elements through the Dispatcher. Two cancellation sources, one for loading and
 * one for rendering, let each new load or bounds change cancel the work before it.
 */
using Artefact.Animation;
using DravoVo.Utils;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml.Linq;

namespace DravoVo
{
    #region MultiScaleImageControl
    [TemplatePart(Name = "PART_MultiScaleImageContentGrid", Type = typeof(Grid))]
    public partial class MultiScaleImageControl : Control
    {
        #region Fields
        /// <summary>
        /// Fill is the default, under which Control_SizeChanged always sizes the grid to the
        /// control. The property has no change callback, so a new value takes effect only at the
        /// next size change or load.
        /// </summary>
        public static readonly DependencyProperty StretchProperty = DependencyProperty.Register("Stretch", typeof(StretchMode), typeof(MultiScaleImageControl), new PropertyMetadata(StretchMode.Fill));
        /// <summary>
        /// Each change raises PathChanged and then reloads through LoadPathAsync.
        /// </summary>
        public static readonly DependencyProperty PathProperty = DependencyProperty.Register("Path", typeof(string), typeof(MultiScaleImageControl), new PropertyMetadata(null, OnPathChanged));
        /// <summary>
        /// Written only by this class: LoadPathAsync sets the loaded image, and Control_Unloaded or
        /// a failed lookup sets it back to null.
        /// </summary>
        public static readonly DependencyPropertyKey SourcePropertyKey = DependencyProperty.RegisterReadOnly("Source", typeof(MultiScaleImage), typeof(MultiScaleImageControl), new PropertyMetadata((PropertyChangedCallback)null));
        public static readonly DependencyProperty SourceProperty = SourcePropertyKey.DependencyProperty;
        /// <summary>
        /// Length of the thumbnail fade-in for freshly loaded images, handed to the animation in
        /// seconds. For example, the default 500 ms becomes 0.5.
        /// </summary>
        public static readonly DependencyProperty ShowDelayProperty = DependencyProperty.Register("ShowDelay", typeof(TimeSpan), typeof(MultiScaleImageControl), new PropertyMetadata(TimeSpan.FromMilliseconds(500.0)));
        /// <summary>
        /// Turning this off removes tile canvases' contents and bounds tracking but keeps the
        /// thumbnail background.
        /// </summary>
        public static readonly DependencyProperty IsRenderTilesEnabledProperty = DependencyProperty.Register("IsRenderTilesEnabled", typeof(bool), typeof(MultiScaleImageControl), new PropertyMetadata(true, OnIsRenderTilesEnabledChanged));
        /// <summary>
        /// Consulted only when the resolved file does not exist. A null generator leaves a missing
        /// file unloaded.
        /// </summary>
        public static readonly DependencyProperty ImagesGeneratorProperty = DependencyProperty.Register("ImagesGenerator", typeof(ImagesGenerator), typeof(MultiScaleImageControl), new PropertyMetadata((PropertyChangedCallback)null));
        /// <summary>
        /// Image cache keyed by "[" plus the lower-cased absolute path plus "]". When it is null,
        /// every load reads the file again.
        /// </summary>
        public static readonly DependencyProperty ImagesStorageProperty = DependencyProperty.Register("ImagesStorage", typeof(ConcurrentDictionary<string, object>), typeof(MultiScaleImageControl));
        public static readonly RoutedEvent PathErrorEvent = EventManager.RegisterRoutedEvent("PathError", RoutingStrategy.Direct, typeof(RoutedEventHandler), typeof(MultiScaleImageControl));
        public static readonly RoutedEvent PathLoadedEvent = EventManager.RegisterRoutedEvent("PathLoaded", RoutingStrategy.Direct, typeof(RoutedEventHandler), typeof(MultiScaleImageControl));
        /// <summary>
        /// Stays Empty while nothing is loaded. Every change is forwarded to the plain
        /// ImageSizeChanged event.
        /// </summary>
        public static readonly DependencyPropertyKey ImageSizePropertyKey = DependencyProperty.RegisterReadOnly("ImageSize", typeof(Size), typeof(MultiScaleImageControl), new PropertyMetadata(Size.Empty, OnImageSizeChanged));
        public static readonly DependencyProperty ImageSizeProperty = ImageSizePropertyKey.DependencyProperty;
        /// <summary>
        /// True while a load runs. It is cleared in the load's finally block or, for a cancelled
        /// load, by the callback registered on its token.
        /// </summary>
        public static readonly DependencyPropertyKey IsBusyPropertyKey = DependencyProperty.RegisterReadOnly("IsBusy", typeof(bool), typeof(MultiScaleImageControl), new PropertyMetadata(false));
        public static readonly DependencyProperty IsBusyProperty = IsBusyPropertyKey.DependencyProperty;

        /// <summary>
        /// Cancelled and disposed by StopLoadPath before each new load creates a replacement.
        /// </summary>
        private CancellationTokenSource loadCTS;
        /// <summary>
        /// Null until a template supplying PART_MultiScaleImageContentGrid is applied. Loading,
        /// sizing and tile rendering all check for it or depend on it.
        /// </summary>
        private Grid contentGrid;
        private FrameworkElement clipParent;
        private readonly Size BackgroundSize = new Size(800.0, 800.0);
        /// <summary>
        /// Token source for the current RenderTiles pass. Cancelling it also detaches the per-level
        /// SizeChanged handlers registered on its token.
        /// </summary>
        private CancellationTokenSource renderCTS;
        #endregion

        #region Properties
        public MultiScaleImage Source
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => (MultiScaleImage)GetValue(SourceProperty);
            [MethodImpl(MethodImplOptions.NoInlining)]
            set => SetValue(SourcePropertyKey, value);
        }
        public ImagesGenerator ImagesGenerator
        {
            get => (ImagesGenerator)GetValue(ImagesGeneratorProperty);
            set => SetValue(ImagesGeneratorProperty, value);
        }
        public ConcurrentDictionary<string, object> ImagesStorage
        {
            get => (ConcurrentDictionary<string, object>)GetValue(ImagesStorageProperty);
            set => SetValue(ImagesStorageProperty, value);
        }
        public Size ImageSize
        {
            get => (Size)GetValue(ImageSizeProperty);
            private set => SetValue(ImageSizePropertyKey, value);
        }
        public bool IsBusy
        {
            get => (bool)GetValue(IsBusyProperty);
            private set => SetValue(IsBusyPropertyKey, value);
        }
        #endregion

        #region Events
        public event DependencyPropertyChangedEventHandler ImageSizeChanged;

        public event RoutedEventHandler PathError
        {
            add => AddHandler(PathErrorEvent, value);
            remove => RemoveHandler(PathErrorEvent, value);
        }
        public event RoutedEventHandler PathLoaded
        {
            add => AddHandler(PathLoadedEvent, value);
            remove => RemoveHandler(PathLoadedEvent, value);
        }
        #endregion

        #region Methods
        /// <summary>
        /// Points the default style key at this type, so the theme style supplies the template
        /// holding the content grid part.
        /// </summary>
        static MultiScaleImageControl()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(MultiScaleImageControl), new FrameworkPropertyMetadata(typeof(MultiScaleImageControl)));
        }
        /// <summary>
        /// Lifecycle wiring. Loading starts a load, unloading tears it down, and resizing refits
        /// the content grid.
        /// </summary>
        public MultiScaleImageControl()
        {
            Loaded += new RoutedEventHandler(Control_Load);
            Unloaded += new RoutedEventHandler(Control_Unloaded);
            SizeChanged += new SizeChangedEventHandler(Control_SizeChanged);
        }
        /// <summary>
        /// A new template replaces the content grid, so everything tied to the old grid is torn
        /// down first. The load is then repeated, but only if the control is already loaded.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            Control_Unloaded(this, EventArgs.Empty);
            contentGrid = this.GetTemplateChild("PART_MultiScaleImageContentGrid") as Grid;
            Control_Load(this, EventArgs.Empty);
        }
        protected void RaisePathError()
        {
            RaiseEvent(new RoutedEventArgs(PathErrorEvent));
        }
        protected void RaisePathLoaded()
        {
            RaiseEvent(new RoutedEventArgs(PathLoadedEvent));
        }
        /// <summary>
        /// Static metadata callback that forwards to the instance so subscribers of
        /// ImageSizeChanged receive the same event args.
        /// </summary>
        private static void OnImageSizeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) => (d as MultiScaleImageControl).OnImageSizeChanged(e);
        private void OnImageSizeChanged(DependencyPropertyChangedEventArgs e)
        {
            ImageSizeChanged?.Invoke(this, e);
        }
        /// <summary>
        /// Returns early before the control is loaded, because OnApplyTemplate calls this too. The
        /// Loaded event then performs the first real load.
        /// </summary>
        private void Control_Load(object s, EventArgs e)
        {
            if (!IsLoaded)
                return;

            clipParent = this.GetClipParent<Canvas>();
            LoadPathAsync();
        }
        /// <summary>
        /// Cancels loading before detaching bounds tracking and rendering, so no running step
        /// re-adds tiles after the reset. It then clears Source, ImageSize and the grid.
        /// LoadPathAsync also calls it to start each load from a blank state.
        /// </summary>
        private void Control_Unloaded(object s, EventArgs e)
        {
            StopLoadPath();
            RemoveControlBoundsChanged();
            StopRenderTiles();

            Source = null;
            ImageSize = Size.Empty;
            ResetContentGrid();
        }
        #endregion
    }
    #endregion

    #region Path
    partial class MultiScaleImageControl
    {
        #region Properties
        public string Path
        {
            get => (string)GetValue(PathProperty);
            set => SetValue(PathProperty, value);
        }
        #endregion

        #region Events
        public event DependencyPropertyChangedEventHandler PathChanged;
        #endregion

        #region Methods
        /// <summary>
        /// Per-load data, so the thumbnail callback handed to MultiScaleImage.LoadAsync works with
        /// the path and fade flag of the load that created it.
        /// </summary>
        internal class State
        {
            #region Fields
            internal string currentPath;
            internal bool showDelayed;
            internal MultiScaleImageControl owner;
            #endregion

            #region Methods
            /// <summary>
            /// Run through Task.Run, so the file-system lookup happens off the UI thread.
            /// </summary>
            internal FileInfo GenerateFileInfo()
            {
                return new FileInfo(currentPath);
            }

            /// <summary>
            /// Puts the thumbnail into the content grid's background and fades the grid in. With a
            /// null thumbnail, the background is cleared and the grid is shown at once.
            /// </summary>
            internal void MultiScaleImaged_StartLoad(ImageSource thumb)
            {
                if (thumb != null)
                {
                    var imageBrush = new ImageBrush(thumb);
                    imageBrush.Stretch = System.Windows.Media.Stretch.Fill;
                    imageBrush.AlignmentX = AlignmentX.Left;
                    imageBrush.AlignmentY = AlignmentY.Top;

                    // Cached, nearest-neighbour scaling keeps the low-resolution thumbnail cheap
                    // to redraw while the grid is resized or zoomed.
                    RenderOptions.SetCachingHint(imageBrush, CachingHint.Cache);
                    RenderOptions.SetBitmapScalingMode(imageBrush, BitmapScalingMode.NearestNeighbor);
                    RenderOptions.SetEdgeMode(imageBrush, EdgeMode.Unspecified);
                    imageBrush.TryFreeze();
                    owner.contentGrid.Background = imageBrush;
                }
                else
                {
                    owner.contentGrid.Background = null;
                    owner.contentGrid.AutoAlphaTo(1.0);
                    return;
                }

                // showDelayed is false until LoadAsync completes, so it is true only when this
                // runs after that point. A ShowDelay of zero or less shows the grid immediately.
                if (showDelayed)
                {
                    var delay = owner.ShowDelay;
                    // For example, the default 500 ms gives a 0.5 second sine ease-out fade with
                    // no start delay.
                    if (delay.TotalMilliseconds > 0.0)
                        owner.contentGrid.AutoAlphaTo(1.0, delay.TotalMilliseconds / 1000.0, AnimationTransitions.SineEaseOut, 0.0);
                    else
                        owner.contentGrid.AutoAlphaTo(1.0);
                }
                else
                    owner.contentGrid.AutoAlphaTo(1.0);
            }
            #endregion
        }
        private static void OnPathChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) => (d as MultiScaleImageControl).OnPathChanged(e);
        /// <summary>
        /// Subscribers are told about the new path before the reload begins.
        /// </summary>
        private void OnPathChanged(DependencyPropertyChangedEventArgs e)
        {
            PathChanged?.Invoke(this, e);
            LoadPathAsync();
        }
        /// <summary>
        /// async void, so callers cannot await it; any exception is caught here and reported as
        /// PathError. It does nothing until the control is loaded and has its content grid.
        /// </summary>
        public async void LoadPathAsync()
        {
            if (!IsLoaded)
                return;

            if (contentGrid == default)
                return;

            var state = new State() { owner = this };
            var ct = default(CancellationToken);
            try
            {
                // Cancels the previous load and render and clears Source and the grid before the
                // new token source exists, so only the earlier load sees cancellation.
                Control_Unloaded(this, EventArgs.Empty);

                loadCTS = new CancellationTokenSource();

                ct = loadCTS.Token;
                IsBusy = true;
                // A load cancelled by a newer one skips the IsBusy reset in its finally block, so
                // this registration clears the flag instead.
                ct.Register(() => IsBusy = false);

                // A null or empty result skips the file work entirely. It ends in the cleared
                // state below, and PathLoaded is still raised.
                state.currentPath = FileUtils.GetAbsolutePath(Path);
                MultiScaleImage storage = null;
                state.showDelayed = false;

                if (!string.IsNullOrEmpty(state.currentPath))
                {
                    // Generation and loading run on a lowest-priority scheduler.
                    var multiTaskFactory = new TaskFactory(PriorityScheduler.Lowest);

                    var fileInfo = await Task.Run(state.GenerateFileInfo);

                    // After each await, a set token means a newer load or an unload has taken
                    // over, so this one leaves without raising any event.
                    if (ct.IsCancellationRequested)
                        return;

                    // Refresh re-reads the file's existence after generation. If the file is still
                    // missing, nothing is loaded.
                    if (!fileInfo.Exists && ImagesGenerator != null)
                    {
                        await ImagesGenerator.GenerateAsync(multiTaskFactory, state.currentPath, null, ct);

                        if (ct.IsCancellationRequested)
                            return;

                        fileInfo.Refresh();
                    }

                    if (fileInfo.Exists)
                    {
                        // Keys ignore case. For example, C:\Data\Pic becomes "[c:\data\pic]",
                        // which matches the same path typed in another case.
                        string key = $"[{state.currentPath.ToLower()}]";
                        object val = default;
                        ImagesStorage?.TryGetValue(key, out val);

                        storage = val as MultiScaleImage;

                        if (storage == null)
                        {
                            // The size callback stores ImageSize and refits the grid right away,
                            // so the thumbnail callback draws into a grid with the image's
                            // proportions.
                            storage = await MultiScaleImage.LoadAsync(state.currentPath, multiTaskFactory, null, ct, (t) => { ImageSize = t; Control_SizeChanged(this, null); }, state.MultiScaleImaged_StartLoad);

                            if (ct.IsCancellationRequested)
                                return;

                            if (ImagesStorage != null)
                                ImagesStorage.AddOrUpdate(key, storage);

                            // Only a fresh load marks the state for the delayed fade. Cached
                            // images are shown without it.
                            state.showDelayed = true;
                        }
                        else
                        {
                            // A cached image gets no load callbacks, so its size and thumbnail are
                            // applied here.
                            ImageSize = storage.Size;
                            Control_SizeChanged(this, null);
                            state.MultiScaleImaged_StartLoad(storage.Thumb);
                        }
                    }
                }

                // No image means an empty path, a missing file or a failed generation. The control
                // is left blank rather than showing the previous image.
                if (storage == null)
                {
                    Source = null;
                    ImageSize = Size.Empty;
                    ResetContentGrid();
                }
                else
                {
                    Source = storage;
                    // When tile rendering is disabled, only the thumbnail background is shown.
                    if (IsRenderTilesEnabled)
                    {
                        AddControlBoundsChanged();
                        RenderTiles();
                    }
                }
                // Raised for both outcomes, including an empty result. Listeners tell them apart
                // by Source being null.
                RaisePathLoaded();
            }
            catch
            {
                // Any exception, from generation, file access, loading or rendering setup, is
                // reported as PathError instead of escaping the async void method.
                RaisePathError();
            }
            finally
            {
                // A cancelled load leaves IsBusy to its token callback and to the load that
                // replaced it.
                if (!ct.IsCancellationRequested)
                    IsBusy = false;
            }
        }
        /// <summary>
        /// A running load notices the cancellation only at its next token check. The token source
        /// is disposed here.
        /// </summary>
        private void StopLoadPath()
        {
            if (loadCTS != null)
            {
                loadCTS.TryCancel();
                loadCTS.Dispose();
            }
        }
        #endregion
    }
    #endregion

    #region Settings
    partial class MultiScaleImageControl
    {
        #region Properties
        public StretchMode Stretch
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => (StretchMode)GetValue(StretchProperty);
            [MethodImpl(MethodImplOptions.NoInlining)]
            set => SetValue(StretchProperty, value);
        }
        #endregion

        #region Methods
        /// <summary>
        /// Also called with null args after ImageSize changes. With Stretch other than Fill, and
        /// aspect ratios that differ by more than 0.1 after rounding, the grid takes the size from
        /// ImageUtils.TransformSize. For example, a 1600x900 image (1.78) in an 800x800 control
        /// (1.0) differs by 0.8. Otherwise the grid matches the control.
        /// </summary>
        private void Control_SizeChanged(object s, SizeChangedEventArgs e)
        {
            if (contentGrid == default)
                return;

            if (!ImageSize.IsNullOrEmpty() && Stretch != StretchMode.Fill && Math.Abs(Math.Round(ImageSize.Width / ImageSize.Height - this.ActualWidth / this.ActualHeight, 1)) > 0.1)
            {
                var imageSize = ImageUtils.TransformSize(ImageSize, new Size(this.ActualWidth, this.ActualHeight), false);
                contentGrid.Width = imageSize.Width;
                contentGrid.Height = imageSize.Height;
            }
            else
            {
                contentGrid.Width = this.ActualWidth;
                contentGrid.Height = this.ActualHeight;
            }
        }
        /// <summary>
        /// Empties the grid and fades it to zero opacity, so the next thumbnail fades in from
        /// transparent.
        /// </summary>
        private void ResetContentGrid()
        {
            if (contentGrid != null)
            {
                contentGrid.Height = this.ActualHeight;
                contentGrid.Width = this.ActualWidth;
                contentGrid.Background = null;
                contentGrid.Children.Clear();
                contentGrid.AutoAlphaTo(0);
            }
        }
        #endregion
    }
    #endregion

    #region Tiles
    partial class MultiScaleImageControl
    {
        #region Properties
        public TimeSpan ShowDelay
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => (TimeSpan)GetValue(ShowDelayProperty);
            [MethodImpl(MethodImplOptions.NoInlining)]
            set => SetValue(ShowDelayProperty, value);
        }
        public bool IsRenderTilesEnabled
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => (bool)GetValue(IsRenderTilesEnabledProperty);
            [MethodImpl(MethodImplOptions.NoInlining)]
            set => SetValue(IsRenderTilesEnabledProperty, value);
        }
        #endregion

        #region Methods
        private static void OnIsRenderTilesEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) => (d as MultiScaleImageControl).OnIsRenderTilesEnabledChanged((bool)e.NewValue);
        /// <summary>
        /// Does nothing without a Source. Disabling stops rendering and removes the tile canvases
        /// but keeps the thumbnail background.
        /// </summary>
        private void OnIsRenderTilesEnabledChanged(bool value)
        {
            if (Source == default)
                return;
            if (value)
            {
                AddControlBoundsChanged();
                RenderTiles();
            }
            else
            {
                RemoveControlBoundsChanged();
                StopRenderTiles();
                contentGrid?.Children.Clear();
            }
        }

        /// <summary>
        /// Bounds tracking is switched on before the handler is attached. Removal undoes the two
        /// steps in reverse order.
        /// </summary>
        private void AddControlBoundsChanged()
        {
            ControlUtils.SetRegisterBoundsChangedEvent(this, true);
            ControlUtils.AddBoundsChangedHandler(this, Control_BoundsChanged);
        }
        private void RemoveControlBoundsChanged()
        {
            ControlUtils.RemoveBoundsChangedHandler(this, Control_BoundsChanged);
            ControlUtils.SetRegisterBoundsChangedEvent(this, false);
        }
        /// <summary>
        /// Each bounds change cancels the pending render and starts one delayed by 110 ms. Changes
        /// that come faster than that keep cancelling one another, so only the last one draws
        /// tiles.
        /// </summary>
        private void Control_BoundsChanged(object sender, BoundsChangedEventArgs e)
        {
            StopRenderTiles();
            RenderTiles(110);
        }

        /// <summary>
        /// Plain copy of a level's scale values, read by tile tasks when they create or update a
        /// level canvas.
        /// </summary>
        class xScaleTransform
        {
            public double scaleX;
            public double scaleY;
        }
        /// <summary>
        /// async void that swallows all exceptions. It waits out the delay, picks the level for the
        /// current on-screen size, then, for each level from 0 to that one, makes a level canvas
        /// and starts the tile tasks without awaiting them.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private async void RenderTiles(double delay = 0.0)
        {
            try
            {

                if (Source == default)
                    return;

                // The previous pass is cancelled first, so its tasks stop adding tiles and its
                // size handlers are removed.
                StopRenderTiles();
                renderCTS = new CancellationTokenSource();
                var token = renderCTS.Token;

                var time = TimeSpan.FromMilliseconds(delay);
                // A cancelled delay falls through to the token check, which ends the pass.
                await Utils.Extensions.TryDelay(time, token);

                if (token.IsCancellationRequested)
                    return;

                var window = Window.GetWindow(this);
                // The window transformation turns layout size into on-screen pixels. For example,
                // a 400-wide control scaled by 2 asks for a level near 800 pixels wide.
                var transformation2D = this.GetTransformation2D(window);

                // RemoveSmallTiles works out this same level and empties L0 through it. The next
                // call empties every other level canvas.
                RemoveSmallTiles();
                var level = Source.GetLevelFromSize(this.ActualWidth * transformation2D.ScaleX, this.ActualHeight * transformation2D.ScaleY);

                RemoveTilesNotInLevel(level);

                var xTransforms = new ConcurrentDictionary<int, xScaleTransform>();
                // Produces level+1 values, 0 through level inclusive.
                var levels = Enumerable.Range(0, level + 1);

                if (token.IsCancellationRequested)
                    return;

                // Each level's scale transform and size handler are made here on the UI thread,
                // which alone may read and write them; only the tiles go to worker threads.
                foreach (var i in levels)
                {
                    var levelSize = Source.GetSizeFromLevel(i);

                    // Maps level pixels onto the control. For example, an 800-wide control over a
                    // 200-wide level gives ScaleX 4.
                    var scaleTransform = new ScaleTransform() { ScaleX = this.ActualWidth / levelSize.Width, ScaleY = this.ActualHeight / levelSize.Height };

                    SizeChangedEventHandler sizeChanged = (s, e) =>
                    {
                        scaleTransform.ScaleX = contentGrid.ActualWidth / levelSize.Width;
                        scaleTransform.ScaleY = contentGrid.ActualHeight / levelSize.Height;
                    };
                    contentGrid.SizeChanged += sizeChanged;
                    // The next render cancels this one on the UI thread, which removes the handler.
                    token.Register(() => contentGrid.SizeChanged -= sizeChanged);

                    // A snapshot taken on the UI thread, so worker tasks read plain numbers rather
                    // than the live ScaleTransform.
                    xTransforms.TryAdd(i, new xScaleTransform { scaleX = scaleTransform.ScaleX, scaleY = scaleTransform.ScaleY });

                    var layers = Source.GetLevelTiles(i);
                    var layer = $"L{i}"; ;
                    // Shared by every tile task of this level. A task that finds it unset creates
                    // the canvas; the others reuse it and refresh its scale.
                    var canvas = default(Canvas);


                     // The lambda is async, so each call returns at its first await. ForEach
                     // therefore finishes before the tiles are added, and the loop moves on to the
                     // next level.
                     Parallel.ForEach(layers, async (tile) =>
                    {
                        if (token.IsCancellationRequested)
                            return;

                        // Runs the tile work on a thread-pool task. Element access goes through
                        // Dispatcher.Invoke, which blocks until the UI thread runs it.
                        await Task.Factory.StartNew(() =>
                         {
                             if (canvas == default || !string.Equals(Dispatcher.Invoke(() => canvas.Name), layer))
                             {
                                 if (token.IsCancellationRequested)
                                     return;

                                 Dispatcher.Invoke(() =>
                                 {
                                     // The new canvas takes the level's snapshot scale, which maps
                                     // its level-pixel tile positions onto the control.
                                     canvas = new Canvas() { Name = layer, RenderTransform = new ScaleTransform(xTransforms[i].scaleX, xTransforms[i].scaleY) };
                                     contentGrid.Children.Add(canvas);
                                     contentGrid.SwapToFront();
                                 });
                             }
                             else
                             {

                                 // A canvas that already exists gets the snapshot scale again.
                                 Dispatcher.Invoke(() => { var xscale = xTransforms[i]; var canvasTransform = (canvas.RenderTransform as ScaleTransform); canvasTransform.ScaleX = xscale.scaleX; canvasTransform.ScaleY = xscale.scaleY; });
                             }

                             if (token.IsCancellationRequested)
                                 return;

                             // A tile is named after its file, "<column>_<row>", with a letter
                             // first, as an element name needs.
                             var name = "T" + System.IO.Path.GetFileNameWithoutExtension(tile.Path);
                             // The tile is skipped when an Image of that name is already on the
                             // level canvas.
                             if(Dispatcher.Invoke(() => canvas.FindRecursiveChildByName<Image>(name, 0))==null)
                             {
                                 var tileImage = Dispatcher.Invoke(() =>
                                  {
                                      // Created through the Dispatcher, so the Image belongs to
                                      // the UI thread that later adds it.
                                      return new Image { Name = name, SnapsToDevicePixels = true, Width = tile.Size.Width, Height = tile.Size.Height };
                                  });

                                 if (token.IsCancellationRequested)
                                     return;
 
                                 // Tile positions are already in the level's pixels, which the
                                 // level canvas scales to the control.
                                 var x = tile.Point.X;
                                 var y = tile.Point.Y;

                                 // Shifts tiles along the longer axis only, and square images get
                                 // no shift. For example, with the control 800x600 and a 400x200
                                 // level, x shifts by 400 minus 300*2, which is -200.
                                 if (Source.Size.Height < Source.Size.Width)
                                     x += (this.ActualWidth / 2.0 - this.ActualHeight / 2.0 * levelSize.Width / levelSize.Height);
                                 else if (Source.Size.Width < Source.Size.Height)
                                     y += (this.ActualHeight / 2.0 - this.ActualWidth / 2.0 * levelSize.Height / levelSize.Width);

                                 if (token.IsCancellationRequested)
                                     return;

                                 // The tile's file is decoded here into a frozen image, and only
                                 // after that is the tile shown and added on the UI thread.
                                 var image = ImageUtils.GetBitmapImageFromUri(new Uri(tile.Path));

                                 if (token.IsCancellationRequested)
                                     return;
                                     
                                 // Source, position and parenting are all set in one UI-thread
                                 // call.
                                 Dispatcher.Invoke(() =>
                                 {
                                     tileImage.Source = image;
                                     tileImage.SetValue(Canvas.LeftProperty, x);
                                     tileImage.SetValue(Canvas.TopProperty, y);
                                     canvas.Children.Add(tileImage);
                                 });
                             }
                         });
                    });
                }
            }
            catch { }
        }
        /// <summary>
        /// Cancelling stops tile tasks at their next token check and runs the registered removals
        /// of the level size handlers.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void StopRenderTiles()
        {
            if (renderCTS == default)
                return;
            renderCTS.TryCancel();
            renderCTS.Dispose();
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void RemoveSmallTiles()
        {
            if (contentGrid == default)
                return;

            if (Source == default)
                return;

            var window = Window.GetWindow(this);
            var transformation2D = this.GetTransformation2D(window);
            var minLevel = Source.GetLevelFromSize(this.ActualWidth * transformation2D.ScaleX, this.ActualHeight * transformation2D.ScaleY);
            Canvas canvas = default;
            for (int i = 0; i <= minLevel; i++)
            {
                canvas = contentGrid.FindRecursiveChildByName<Canvas>($"L{i}", 0);
                if (canvas == default)
                    continue;
                canvas.Children.Clear();
            }
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void RemoveTilesNotInLevel(int level)
        {
            if (contentGrid == null)
                return;

            var layer = $"L{level}";

            for (int i = 0; i <= contentGrid.Children.Count - 1; i++)
            {
                if ((contentGrid.Children[i] is Canvas canvas) && string.Equals(canvas.Name, layer))
                    continue;
                    var canvasToClear = contentGrid.Children[i] as Canvas;

                    if (canvasToClear == null)
                        continue;

                    canvasToClear?.Children.Clear();
                }
        }
        #endregion
    }
    #endregion
}
