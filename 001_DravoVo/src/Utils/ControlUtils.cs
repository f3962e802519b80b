/*
 * Attaches extra state and behaviour to WPF elements through attached dependency properties, plus
 * one sound helper. Several getters create a value on first read and store it back, so later reads
 * return the same ID, storage dictionary or captured size. Setting the location, size, minimum
 * size or maximum size pushes the value onto the native window position or the element's own size
 * properties through change callbacks. Turning RegisterBoundsChangedEvent on keeps its teardown
 * handler in the element's storage dictionary. While the element is loaded, it checks the
 * element's bounds every rendered frame and raises a direct BoundsChanged event when they move.
 */
using System;
using System.Collections.Concurrent;
using System.Media;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;

namespace DravoVo.Utils
{
    public class ControlUtils
    {
        #region Factor

        /// <summary>
        /// A plain attached number that defaults to 0.0; nothing here reacts when it changes.
        /// </summary>
        public static readonly DependencyProperty FactorProperty =
            DependencyProperty.RegisterAttached("Factor", typeof(double), typeof(ControlUtils), new PropertyMetadata(0.0));

        public static double GetFactor(UIElement element)
        {
            return (double)element.GetValue(FactorProperty);
        }

        public static void SetFactor(UIElement element, double value)
        {
            element.SetValue(FactorProperty, value);
        }

        #endregion

        #region UniqueID

        public static readonly DependencyProperty UniqueIDProperty =
            DependencyProperty.RegisterAttached("UniqueID", typeof(Guid), typeof(ControlUtils), new PropertyMetadata(Guid.Empty));

        /// <summary>
        /// Assigns the ID lazily, so the first read fixes a new Guid on the element and every later
        /// read returns that same value.
        /// </summary>
        public static Guid GetUniqueID(UIElement element)
        {
            var value = element.GetValue(UniqueIDProperty);
            // A missing value or one that Converter.IsEmpty reports as empty both count as
            // unassigned, which includes the Guid.Empty default.
            if (!(value is Guid) || Converter.IsEmpty((Guid)value))
            {
                value = Guid.NewGuid();
                SetUniqueID(element, (Guid)value);
            }
            return (Guid)value;
        }

        public static void SetUniqueID(UIElement element, Guid value)
        {
            element.SetValue(UniqueIDProperty, value);
        }

        #endregion

        #region Window Location

        /// <summary>
        /// The change callback moves the real window, so setting this property repositions it
        /// rather than only recording a point.
        /// </summary>
        public static readonly DependencyProperty LocationProperty =
            DependencyProperty.RegisterAttached("Location", typeof(Point), typeof(ControlUtils), new PropertyMetadata(default(Point), OnLocationChanged));

        /// <summary>
        /// A null value falls back to the window's current Left and Top. Storing that point also
        /// triggers OnLocationChanged, which moves the window to where it already is.
        /// </summary>
        public static Point GetLocation(Window window)
        {
            var value = window.GetValue(LocationProperty);
            if (value == null)
            {
                value = new Point(window.Left, window.Top);
                SetLocation(window, (Point)value);
            }
            return (Point)value;
        }

        public static void SetLocation(Window window, Point value)
        {
            window.SetValue(LocationProperty, value);
        }

        private static void OnLocationChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            var w = obj as Window;
            var value = (Point)e.NewValue;
            // The native handle is needed because the move goes through SystemUtils.SetWindowPos
            // instead of the WPF Left and Top properties.
            var handle = new System.Windows.Interop.WindowInteropHelper(w).Handle;
            var factor = w.GetDpiFactor();
            // Each coordinate is divided by the window's factor before being cut to an int. For
            // example, X = 300 with a factor of 1.5 becomes 200.
            SystemUtils.SetWindowPos(handle, 0, (int)(value.X / factor), (int)(value.Y / factor), 0, 0, 533);
        }

        #endregion

        #region Control Size

        public static readonly DependencyProperty ControlSizeProperty =
            DependencyProperty.RegisterAttached("ControlSize", typeof(Size), typeof(ControlUtils), new PropertyMetadata(default(Size), ControlSizeChanged));

        /// <summary>
        /// Like GetLocation, a null value is replaced by the element's current ActualWidth and
        /// ActualHeight, and storing that runs ControlSizeChanged.
        /// </summary>
        public static Size GetControlSize(FrameworkElement element)
        {
            var value = element.GetValue(ControlSizeProperty);
            if (value == null)
            {
                value = new Size(element.ActualWidth, element.ActualHeight);
                SetControlSize(element, (Size)value);
            }
            return (Size)value;
        }

        public static void SetControlSize(FrameworkElement element, Size value)
        {
            element.SetValue(ControlSizeProperty, value);
        }

        private static void ControlSizeChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            var element = obj as FrameworkElement;
            var value = (Size)e.NewValue;
            // Math.Max keeps the width and height at 0 or above. Size.Empty has negative-infinity
            // dimensions, so setting it yields Width = 0 and Height = 0.
            element.Width = Math.Max(0, value.Width);
            element.Height = Math.Max(0, value.Height);
        }

        #endregion

        #region Control Min Size

        public static readonly DependencyProperty ControlMinSizeProperty =
            DependencyProperty.RegisterAttached("ControlMinSize", typeof(Size), typeof(ControlUtils), new PropertyMetadata(default(Size), ControlMinSizeChanged));

        /// <summary>
        /// Reads the element's live MinWidth and MinHeight rather than the attached value, so it
        /// also reflects limits set directly on the element.
        /// </summary>
        public static Size GetControlMinSize(FrameworkElement element)
        {
            return new Size(element.MinWidth, element.MinHeight);
        }

        public static void SetControlMinSize(FrameworkElement element, Size value)
        {
            element.SetValue(ControlMinSizeProperty, value);
        }

        private static void ControlMinSizeChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            var element = obj as FrameworkElement;
            var value = (Size)e.NewValue;
            // Same clamping as ControlSizeChanged, applied to the element's minimum limits.
            element.MinWidth = Math.Max(0, value.Width);
            element.MinHeight = Math.Max(0, value.Height);
        }

        #endregion

        #region Control Max Size

        public static readonly DependencyProperty ControlMaxSizeProperty =
            DependencyProperty.RegisterAttached("ControlMaxSize", typeof(Size), typeof(ControlUtils), new PropertyMetadata(default(Size), ControlMaxSizeChanged));

        /// <summary>
        /// Returns the element's live MaxWidth and MaxHeight, not the last attached value.
        /// </summary>
        public static Size GetControlMaxSize(FrameworkElement element)
        {
            return new Size(element.MaxWidth, element.MaxHeight);
        }

        public static void SetControlMaxSize(FrameworkElement element, Size value)
        {
            element.SetValue(ControlMaxSizeProperty, value);
        }

        private static void ControlMaxSizeChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            var element = obj as FrameworkElement;
            var value = (Size)e.NewValue;
            // Negative or empty sizes become 0, so setting default(Size) caps the element at zero
            // width and height.
            element.MaxWidth = Math.Max(0, value.Width);
            element.MaxHeight = Math.Max(0, value.Height);
        }

        #endregion

        #region Storage

        public static readonly DependencyProperty StorageProperty =
            DependencyProperty.RegisterAttached("Storage", typeof(ConcurrentDictionary<string, object>), typeof(ControlUtils), new PropertyMetadata(null));

        /// <summary>
        /// Creates the dictionary on first use and attaches it, so every caller for the same
        /// element shares one store keyed by string.
        /// </summary>
        public static ConcurrentDictionary<string, object> GetStorage(UIElement element)
        {
            var storage = element.GetValue(StorageProperty) as ConcurrentDictionary<string, object>;
            if (storage == null)
            {
                storage = new ConcurrentDictionary<string, object>();
                SetStorage(element, storage);
            }
            return storage;
        }

        public static void SetStorage(UIElement element, ConcurrentDictionary<string, object> value)
        {
            element.SetValue(StorageProperty, value);
        }

        #endregion

        #region Bounds Changed

        /// <summary>
        /// Uses direct routing, so only handlers on the element that raised the event receive it;
        /// nothing bubbles to its parents.
        /// </summary>
        public static readonly RoutedEvent BoundsChangedEvent =
            EventManager.RegisterRoutedEvent("BoundsChanged", RoutingStrategy.Direct, typeof(BoundsChangedEventHandler), typeof(ControlUtils));

        public static void AddBoundsChangedHandler(DependencyObject d, BoundsChangedEventHandler handler)
        {
            var uiElement = d as UIElement;
            if (uiElement != null)
            {
                uiElement.AddHandler(BoundsChangedEvent, handler);
            }
        }

        public static void RemoveBoundsChangedHandler(DependencyObject d, BoundsChangedEventHandler handler)
        {
            var uiElement = d as UIElement;
            if (uiElement != null)
            {
                uiElement.RemoveHandler(BoundsChangedEvent, handler);
            }
        }

        /// <summary>
        /// Setting this to true starts per-frame bounds tracking, and setting it to false stops it.
        /// </summary>
        public static readonly DependencyProperty RegisterBoundsChangedEventProperty =
            DependencyProperty.RegisterAttached("RegisterBoundsChangedEvent", typeof(bool), typeof(ControlUtils), new FrameworkPropertyMetadata(false, OnRegisterBoundsChangedEventChanged));

        public static bool GetRegisterBoundsChangedEvent(FrameworkElement element)
        {
            return (bool)element.GetValue(RegisterBoundsChangedEventProperty);
        }

        public static void SetRegisterBoundsChangedEvent(FrameworkElement element, bool value)
        {
            element.SetValue(RegisterBoundsChangedEventProperty, value);
        }

        private static void OnRegisterBoundsChangedEventChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            var el = obj as FrameworkElement;
            if (el == null)
            {
                return;
            }

            // Tears down any earlier tracking first, so toggling the flag repeatedly never leaves
            // two Rendering handlers on one element.
            RemoveBoundsChangedEvent(el);
            var storage = GetStorage(el);
            RoutedEventHandler registerEvents = null;
            RoutedEventHandler unregisterEvents = null;

            // Returning after the teardown is how setting the flag to false takes effect.
            if (!Convert.ToBoolean(e.NewValue))
            {
                return;
            }

            // These locals are captured by the lambdas below, so each activation keeps its own
            // clip parent and last-seen rectangles.
            FrameworkElement parentClipElement = null;
            var lastBounds = new Rect();
            var lastClipBounds = new Rect();
            EventHandler controlBoundsChanged = (s, ex) =>
            {
                // The bounds check is skipped until the element is loaded, because a frame can
                // render before then.
                if (!el.IsLoaded)
                {
                    return;
                }
                var bounds = el.GetBounds(null);
                // Without a Canvas clip parent, the clip bounds stay at an empty Rect, so only the
                // element's own movement can raise the event.
                var clipBounds = (parentClipElement != null) ? parentClipElement.GetBounds(null) : new Rect();
                // The event is raised only when the element's bounds or its clip parent's bounds
                // differ from the values seen on the last frame, compared with a tolerance of 0.
                if (!lastBounds.IsEqual(bounds, 0) || !lastClipBounds.IsEqual(clipBounds, 0))
                {
                    lastBounds = bounds;
                    lastClipBounds = clipBounds;
                    el.RaiseEvent(new BoundsChangedEventArgs(BoundsChangedEvent, lastBounds, clipBounds, parentClipElement));
                }
            };

            // Unhooks the per-frame check together with both lifecycle handlers. Once this runs, a
            // later Loaded does not restart tracking unless the flag is set again.
            unregisterEvents = (s, ex) =>
            {
                CompositionTarget.Rendering -= controlBoundsChanged;
                el.Loaded -= registerEvents;
                el.Unloaded -= unregisterEvents;
            };

            registerEvents = (s, ex) =>
            {
                // The clip parent is looked up again on each load because the element may have
                // been placed under a different Canvas.
                parentClipElement = el.GetClipParent<System.Windows.Controls.Canvas>();
                // Resetting the baselines to zero rectangles makes the first check after loading
                // compare fresh bounds against zero.
                lastBounds = new Rect();
                lastClipBounds = new Rect();
                CompositionTarget.Rendering += controlBoundsChanged;
                el.Unloaded += unregisterEvents;
            };

            // An element that is already loaded will not raise Loaded again, so registration runs
            // immediately in that case.
            if (el.IsLoaded)
            {
                registerEvents(el, null);
            }
            else
            {
                el.Loaded += registerEvents;
            }

            // The teardown delegate is kept in the element's storage, so RemoveBoundsChangedEvent
            // can reach it without holding any other reference.
            Extensions.AddOrUpdate<string, object>(storage, "RemoveBoundsChangedEvent", unregisterEvents, null);
        }

        private static void RemoveBoundsChangedEvent(FrameworkElement element)
        {
            if (element != null)
            {
                var storage = GetStorage(element);
                object obj;
                // TryRemove takes the handler out before calling it, so a second removal finds
                // nothing and does nothing.
                if (storage.TryRemove("RemoveBoundsChangedEvent", out obj))
                {
                    ((RoutedEventHandler)obj).Invoke(element, null);
                }
            }
        }

        #endregion

        #region PlayShotAudio

        /// <summary>
        /// Plays a sound file in the background, but only if a file exists at the given path; a
        /// missing path plays nothing.
        /// </summary>
        public static void PlayShotAudio(string fileAudio)
        {
            try
            {
                if (System.IO.File.Exists(fileAudio))
                {
                    // PlaySync runs on a thread-pool task so the caller is not blocked for the
                    // length of the sound. The using block disposes the player once playback
                    // finishes.
                    Task.Run(() => {
                        using (SoundPlayer simpleSound = new SoundPlayer(fileAudio))
                        {
                            simpleSound.PlaySync();
                        }
                    });
                }
            }
            catch
            {
            }
        }

        #endregion
    }
}
