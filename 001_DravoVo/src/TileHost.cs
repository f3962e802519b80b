/*
 * Shows one image as a fade-in tile. Setting Source resets the element's Opacity to 0, replaces
 * the single DrawingVisual child and draws the image into it, then starts the fade, which runs
 * only while the element is loaded. The Loaded handler runs the same fade, so a tile whose source
 * was set before loading still appears. Unloading removes the running animation. ShowDelay sets
 * how long the fade takes; zero or less shows the tile through AlphaTo instead.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Artefact.Animation;

namespace DravoVo
{
    public class TileHost : FrameworkElement
    {
        public static readonly DependencyProperty ShowDelayProperty =
            DependencyProperty.Register("ShowDelay", typeof(TimeSpan), typeof(TileHost),
                                        new PropertyMetadata(TimeSpan.FromMilliseconds(300)));

        public static readonly DependencyProperty SourceProperty =
            DependencyProperty.Register("Source", typeof(ImageSource), typeof(TileHost),
                                        new FrameworkPropertyMetadata(null, SourceChanged));

        /// <summary>
        /// One timeline is shared by every tile; HoldEnd keeps Opacity at 1 after the fade ends.
        /// </summary>
        private static readonly AnimationTimeline _opacityAnimation = new DoubleAnimation(1, TimeSpan.FromMilliseconds(500))
        {
            EasingFunction = new SineEase { EasingMode = EasingMode.EaseIn },
            FillBehavior = FillBehavior.HoldEnd
        };

        private DrawingVisual _visual;

        static TileHost()
        {
            // Limits the fade to 20 frames per second.
            Timeline.SetDesiredFrameRate(_opacityAnimation, 20);
        }

        public TileHost()
        {
            Loaded += Control_Loaded;
            Unloaded += Control_UnLoaded;

            // The tile never takes hit tests, and its content is cached as a bitmap.
            IsHitTestVisible = false;
            CacheMode = new BitmapCache();
        }

        public TileHost(ImageSource _source) : this()
        {
            Source = _source;
        }

        public TimeSpan ShowDelay
        {
            get => (TimeSpan)GetValue(ShowDelayProperty);
            set => SetValue(ShowDelayProperty, value);
        }

        public ImageSource Source
        {
            get => (ImageSource)GetValue(SourceProperty);
            set => SetValue(SourceProperty, value);
        }

        private static void SourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as TileHost).Opacity = 0;
            (d as TileHost).RenderTile();
        }

        private void RenderTile()
        {
            // The old visual is detached before a new one is attached, so only one child is ever
            // parented.
            if (_visual != null)
            {
                RemoveVisualChild(_visual);
            }

            _visual = new DrawingVisual();
            AddVisualChild(_visual);

            // With a null Source the child stays as an empty visual and no fade starts.
            if (Source == null)
            {
                return;
            }

            using (var drawingContext = _visual.RenderOpen())
            {
                // The image is stretched to the element's Width and Height, so those must be set
                // for it to show.
                drawingContext.DrawImage(Source, new Rect(0, 0, Width, Height));
            }

            Control_Loaded(this, EventArgs.Empty);
        }

        private void Control_Loaded(object s, EventArgs e)
        {
            if (!IsLoaded)
            {
                return;
            }

            if (Opacity >= 1)
            {
                return;
            }

            var showDelay = ShowDelay;
            if (showDelay.TotalMilliseconds <= 0)
            {
                this.AlphaTo(1);
                return;
            }

            // ShowDelay becomes the fade's duration, e.g. 300 ms fades Opacity from 0 to 1 over
            // 300 ms.
            _opacityAnimation.Duration = ShowDelay;
            this.BeginAnimation(OpacityProperty, _opacityAnimation);
        }

        private void Control_UnLoaded(object s, EventArgs e)
        {
            // Clearing the animation lets Opacity fall back to its base value.
            this.BeginAnimation(OpacityProperty, null);
        }

        protected override int VisualChildrenCount => _visual != null ? 1 : 0;

        /// <summary>
        /// The index is ignored, since there is at most one child.
        /// </summary>
        protected override Visual GetVisualChild(int index)
        {
            return _visual;
        }
    }
}
