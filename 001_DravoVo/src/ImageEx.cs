using Artefact.Animation;
using DravoVo.Utils;
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DravoVo
{
    public class ImageEx : Image
    {

        /// <summary>
        /// 加载图片路加载完成时触发的事件
        /// </summary>
        public static readonly RoutedEvent SourceChangedEvent = EventManager.RegisterRoutedEvent("SourceChanged", RoutingStrategy.Direct, typeof(RoutedEventHandler), typeof(ImageEx));
        /// <summary>
        /// 加载图片路加载完成时触发的事件
        /// </summary>
        public event RoutedEventHandler SourceChanged
        {
            add { AddHandler(SourceChangedEvent, value); }
            remove { RemoveHandler(SourceChangedEvent, value); }
        }

        static ImageEx()
        {
            // Overriding the metadata on Image.SourceProperty makes every Source change on this
            // control raise SourceChanged, including changes made from outside this class.
            Image.SourceProperty.OverrideMetadata(typeof(ImageEx), new FrameworkPropertyMetadata(SourcePropertyChanged));
        }
        private static void SourcePropertyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            if (obj is Image image)
                image.RaiseEvent(new RoutedEventArgs(SourceChangedEvent));
        }

        /// <summary>
        /// Gets/sets the alpha time animation to use when the image becomes ready from
        /// loaded.  Set to number lower than or equal to 0 to skip alpha animation.
        /// </summary>
        public double ShowAlphaTime
        {
            // Convert tolerates the boxed value type. The default of 0 turns the fade-in off.
            get => Convert.ToDouble(GetValue(ShowAlphaTimeProperty));
            set => SetValue(ShowAlphaTimeProperty, value);
        }
        /// <summary>
        /// The alpha time animation to use when the image becomes ready.
        /// </summary>
        public static readonly DependencyProperty ShowAlphaTimeProperty
            = DependencyProperty.Register("ShowAlphaTime", typeof(double), typeof(ImageEx),
            new PropertyMetadata(Convert.ToDouble(0)));
        /// <summary>
        /// Gets/sets image uri to load.
        /// </summary>
        public Uri ImageUri
        {
            get => (Uri)GetValue(ImageUriProperty);
            set => SetValue(ImageUriProperty, value);
        }
        /// <summary>
        /// Full path to a remote or local image.
        /// </summary>
        public static readonly DependencyProperty ImageUriProperty
            = DependencyProperty.Register("ImageUri", typeof(Uri), typeof(ImageEx),
            new PropertyMetadata(OnImageUriChanged));
        /// <summary>
        /// A Uri change before the control is Loaded does nothing here. Control_Load picks up the
        /// current value later.
        /// </summary>
        private static void OnImageUriChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var ctl = (ImageEx)d;
            ctl.LoadUriAsync();
        }
        /// <summary>
        /// Gets/sets the decode pixel size, it will decrease memory-consumption.
        /// </summary>
        public Size DecodePixelSize
        {
            get => (Size)GetValue(DecodePixelSizeProperty);
            set => SetValue(DecodePixelSizeProperty, value);
        }
        /// <summary>
        /// The decode pixel size of the image.
        /// </summary>
        public static readonly DependencyProperty DecodePixelSizeProperty
            = DependencyProperty.Register("DecodePixelSize", typeof(Size),
            typeof(ImageEx), new PropertyMetadata(Size.Empty));
        /// <summary>
        /// Gets if loading is in progress.
        /// </summary>
        public bool IsLoading
        {
            get => Convert.ToBoolean(GetValue(IsLoadingProperty));
            private set => SetValue(IsLoadingPropertyKey, value);
        }
        /// <summary>
        /// Gets if loading is in progress.
        /// </summary>
        public static readonly DependencyPropertyKey IsLoadingPropertyKey
            = DependencyProperty.RegisterReadOnly("IsLoading", typeof(bool), typeof(ImageEx),
            new PropertyMetadata(false));
        /// <summary>
        /// Gets if loading is in progress.
        /// </summary>
        public static readonly DependencyProperty IsLoadingProperty = IsLoadingPropertyKey.DependencyProperty;
        /// <summary>
        /// The cancellation-token of loading.
        /// </summary>
        private CancellationTokenSource cancelLoad;

        /// <summary>
        /// Create a new control with a few parameters.
        /// </summary>
        public ImageEx()
        {
            // Loading follows the visual tree. Each time the control is loaded it reloads
            // ImageUri, and each time it is unloaded it cancels the running load.
            Loaded += Control_Load;
            Unloaded += Control_Unloaded;
        }
        private void Control_Load(object s, EventArgs e)
            => LoadUriAsync();
        private void Control_Unloaded(object s, EventArgs e)
            => StopLoadUri();
        /// <summary>
        /// Raises when loading is completed.  Synchronized with the dispatcher.
        /// </summary>
        private async void LoadUriAsync()
        {
            // Only load while the control is in the tree
            if (!IsLoaded) return;
            // Cancel last loading
            StopLoadUri();
            // Each load gets its own token source, so cancelling the earlier one in StopLoadUri
            // cannot affect this load.
            cancelLoad = new CancellationTokenSource();
            System.Threading.CancellationToken token = cancelLoad.Token;
            System.Windows.Media.ImageSource img = null;
            // Fetch properties
            Uri uri = ImageUri;
            if (uri != null)
            {
                IsLoading = true;
                // If the load is cancelled or the control is unloaded before it finishes,
                // IsLoading goes back to false here, because the cancelled path returns early and
                // never reaches the final reset.
                token.Register(OnLoadCancelled);
                try
                {
                    // Size the control to the image when nothing else sizes it
                    if (Stretch == Stretch.None && uri.IsFile &&
                        double.IsNaN(Width) && double.IsNaN(Height))
                    {
                        Size size = await (
                            ImageUtils.GetImageSizeFromUriAsync(uri, token, true)
                        );
                        // A newer load or an unload may have cancelled this one while the size was
                        // read. Returning here stops a stale result from changing Width and
                        // Height.
                        if (token.IsCancellationRequested)
                            return;
                        // Reset the image size
                        if (!DecodePixelSize.IsNullOrEmpty())
                            size = ImageUtils.TransformSize(size, DecodePixelSize, false);
                        // This sets an explicit size. Later loads see Width and Height as no
                        // longer NaN, so the image is sized only on the first file load, not on
                        // each change.
                        Width = size.Width;
                        Height = size.Height;
                    }
                    // Load image
                    var o = ImageUtils.GetBitmapImageFromUriAsync(
                        uri, DecodePixelSize, token, false, true);
                    BitmapImage i = await (o);
                    img = i;
                    // Check cancel
                    if (token.IsCancellationRequested)
                        return;
                }
                catch (Exception)
                {
                }
            }
            // Check cancel
            if (token.IsCancellationRequested)
                return;
            // Hide the control before swapping the source, so the new picture starts invisible and
            // fades in. When ShowAlphaTime is 0 or less, the picture appears at once.
            if (ShowAlphaTime > 0d)
                this.AutoAlphaTo(0d);
            // A null ImageUri, or a load that throws, still lands here with img null and clears
            // the old picture.
            Source = img;
            // Alpha animation
            if (ShowAlphaTime > 0d)
            {
                var ease = this.AutoAlphaTo(1,
                    ShowAlphaTime, AnimationTransitions.SineEaseOut, 0d);
                // Cancelling the next load stops this fade-in, so an old fade cannot keep running
                // over a newer picture.
                token.Register(() => ease?.Stop());
            }
            IsLoading = false;
        }
        private void StopLoadUri()
        {
            if (cancelLoad != null)
                cancelLoad.TryCancel();
        }
        /// <summary>
        /// This runs as a token callback on the thread that calls Cancel.
        /// </summary>
        private void OnLoadCancelled()
        {
            IsLoading = false;
        }
    }
}
