/*
 * Recognises tap, double-tap and hold gestures on WPF elements from mouse and touch input, and
 * reports them as bubbling routed events. Setting an Is...Enabled attached property to true
 * creates the matching recogniser and stores it in the element's gesture list. Setting it to false
 * disposes the recogniser and removes it, and a recogniser that disposes itself sets its flag back
 * to false. Each recogniser attaches once the element is loaded: presses are read on the element,
 * while moves and releases are read on the hosting window. Every press becomes a TapPoint in a
 * private list. Tap recognisers decide on release; the hold recogniser decides from a timer
 * started for each press.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Artefact.Animation;

namespace DravoVo.Utils
{
    public class Gesture
    {
        #region GestureList

        /// <summary>
        /// Per-element list of live recognisers, shared by the tap, double-tap and hold flags. It
        /// has no default value, so the change callbacks create it on first use. They look up an
        /// existing instance by type before adding, which keeps at most one recogniser of each kind
        /// per element.
        /// </summary>
        public static readonly DependencyProperty GestureListProperty =
            DependencyProperty.RegisterAttached("GestureList", typeof(List<IGesture>), typeof(Gesture), null);

        public static List<IGesture> GetGestureList(FrameworkElement element)
        {
            return element.GetValue(GestureListProperty) as List<IGesture>;
        }

        public static void SetGestureList(FrameworkElement element, List<IGesture> value)
        {
            element.SetValue(GestureListProperty, value);
        }

        #endregion

        #region IsTapEnabled

        public static readonly DependencyProperty IsTapEnabledProperty =
            DependencyProperty.RegisterAttached("IsTapEnabled", typeof(bool), typeof(Gesture),
                new PropertyMetadata(false, OnIsTapEnabledChanged));

        public static bool GetIsTapEnabled(FrameworkElement element)
        {
            return (bool)element.GetValue(IsTapEnabledProperty);
        }

        public static void SetIsTapEnabled(FrameworkElement element, bool value)
        {
            element.SetValue(IsTapEnabledProperty, value);
        }

        /// <summary>
        /// Keeps the element's list in step with the flag. True adds a TapGesture unless one is
        /// already present; false disposes the one present and drops it from the list. Objects that
        /// are not FrameworkElements are ignored.
        /// </summary>
        private static void OnIsTapEnabledChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            FrameworkElement el = obj as FrameworkElement;
            if (el == null)
                return;

            TapGesture tapGesture = null;
            List<IGesture> gestureList = GetGestureList(el);
            if (gestureList == null)
            {
                gestureList = new List<IGesture>();
                SetGestureList(el, gestureList);
            }
            else
            {
                // Only a list that already existed can hold a tap recogniser; a list created just
                // above is empty.
                tapGesture = gestureList.FirstOrDefault(x => x is TapGesture) as TapGesture;
            }

            if ((bool)e.NewValue)
            {
                if (tapGesture == null)
                {
                    tapGesture = new TapGesture(el);

                    // The handler is declared before it is assigned so the lambda can unsubscribe
                    // itself. When the recogniser disposes itself, for example on Unloaded, this
                    // handler sets the flag to false. That re-enters this callback, which finds
                    // the instance and removes it from the list; the second Dispose raises nothing
                    // because IsDisposed is already true.
                    EventHandler dispose = null;
                    dispose = (s, ex) =>
                    {
                        tapGesture.Disposed -= dispose;
                        SetIsTapEnabled(el, false);
                    };
                    tapGesture.Disposed += dispose;
                    gestureList.Add(tapGesture);
                }
            }
            else
            {
                if (tapGesture != null)
                {
                    // Disposing before removal detaches all input handlers. Dispose raises
                    // Disposed at most once, and the handler added above unsubscribes itself
                    // before touching the flag.
                    tapGesture.Dispose();
                    gestureList.Remove(tapGesture);
                }
            }
        }

        #endregion

        #region TapEvent

        /// <summary>
        /// Bubbling routed event raised on the element by TapGesture, so ancestors can handle taps
        /// on their children. Its parameter is the list of TapPoints that matched.
        /// </summary>
        public static readonly RoutedEvent TapEvent =
            EventManager.RegisterRoutedEvent("Tap", RoutingStrategy.Bubble, typeof(ParamRoutedEventHandler<object>), typeof(Gesture));

        /// <summary>
        /// This Add/Remove pair follows the attached-event pattern WPF uses to wire events from
        /// XAML. Targets that are not FrameworkElements are skipped without error.
        /// </summary>
        public static void AddTapHandler(DependencyObject d, ParamRoutedEventHandler<object> handler)
        {
            FrameworkElement el = d as FrameworkElement;
            if (el != null)
            {
                el.AddHandler(TapEvent, handler);
            }
        }

        public static void RemoveTapHandler(DependencyObject d, ParamRoutedEventHandler<object> handler)
        {
            FrameworkElement el = d as FrameworkElement;
            if (el != null)
            {
                el.RemoveHandler(TapEvent, handler);
            }
        }

        #endregion

        #region IsTapMultiTouchEnabled

        /// <summary>
        /// Read on every press rather than at construction, so a change takes effect on the next
        /// press. When false, a press made while more than one input device is active on the
        /// element clears all pending taps, and the press itself is not recorded.
        /// </summary>
        public static readonly DependencyProperty IsTapMultiTouchEnabledProperty =
            DependencyProperty.RegisterAttached("IsTapMultiTouchEnabled", typeof(bool), typeof(Gesture),
                new PropertyMetadata(false));

        public static bool GetIsTapMultiTouchEnabled(FrameworkElement element)
        {
            return (bool)element.GetValue(IsTapMultiTouchEnabledProperty);
        }

        public static void SetIsTapMultiTouchEnabled(FrameworkElement element, bool value)
        {
            element.SetValue(IsTapMultiTouchEnabledProperty, value);
        }

        #endregion

        #region IsDoubleTapEnabled

        public static readonly DependencyProperty IsDoubleTapEnabledProperty =
            DependencyProperty.RegisterAttached("IsDoubleTapEnabled", typeof(bool), typeof(Gesture),
                new PropertyMetadata(false, OnIsDoubleTapEnabledChanged));

        public static bool GetIsDoubleTapEnabled(FrameworkElement element)
        {
            return (bool)element.GetValue(IsDoubleTapEnabledProperty);
        }

        public static void SetIsDoubleTapEnabled(FrameworkElement element, bool value)
        {
            element.SetValue(IsDoubleTapEnabledProperty, value);
        }

        /// <summary>
        /// Same lifecycle as OnIsTapEnabledChanged, but for a DoubleTapGesture. The tap and
        /// double-tap recognisers are independent, so with both enabled one quick pair of presses
        /// can raise two Tap events and one DoubleTap.
        /// </summary>
        private static void OnIsDoubleTapEnabledChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            FrameworkElement el = obj as FrameworkElement;
            if (el == null)
                return;

            DoubleTapGesture doubleTapGesture = null;
            List<IGesture> gestureList = GetGestureList(el);
            if (gestureList == null)
            {
                gestureList = new List<IGesture>();
                SetGestureList(el, gestureList);
            }
            else
            {
                doubleTapGesture = gestureList.FirstOrDefault(x => x is DoubleTapGesture) as DoubleTapGesture;
            }

            if ((bool)e.NewValue)
            {
                if (doubleTapGesture == null)
                {
                    doubleTapGesture = new DoubleTapGesture(el);

                    EventHandler dispose = null;
                    dispose = (s, ex) =>
                    {
                        doubleTapGesture.Disposed -= dispose;
                        SetIsDoubleTapEnabled(el, false);
                    };
                    doubleTapGesture.Disposed += dispose;
                    gestureList.Add(doubleTapGesture);
                }
            }
            else
            {
                if (doubleTapGesture != null)
                {
                    doubleTapGesture.Dispose();
                    gestureList.Remove(doubleTapGesture);
                }
            }
        }

        #endregion

        #region DoubleTapEvent

        /// <summary>
        /// Raised by DoubleTapGesture. Its parameter is the list of matching TapPoints, which holds
        /// at least two entries.
        /// </summary>
        public static readonly RoutedEvent DoubleTapEvent =
            EventManager.RegisterRoutedEvent("DoubleTap", RoutingStrategy.Bubble, typeof(ParamRoutedEventHandler<object>), typeof(Gesture));

        public static void AddDoubleTapHandler(DependencyObject d, ParamRoutedEventHandler<object> handler)
        {
            FrameworkElement el = d as FrameworkElement;
            if (el != null)
            {
                el.AddHandler(DoubleTapEvent, handler);
            }
        }

        public static void RemoveDoubleTapHandler(DependencyObject d, ParamRoutedEventHandler<object> handler)
        {
            FrameworkElement el = d as FrameworkElement;
            if (el != null)
            {
                el.RemoveHandler(DoubleTapEvent, handler);
            }
        }

        #endregion

        #region IsDoubleTapMultiTouchEnabled

        /// <summary>
        /// Read by MultiTapGesture only when its tapCount is 2; any other count reads
        /// IsTapMultiTouchEnabled instead.
        /// </summary>
        public static readonly DependencyProperty IsDoubleTapMultiTouchEnabledProperty =
            DependencyProperty.RegisterAttached("IsDoubleTapMultiTouchEnabled", typeof(bool), typeof(Gesture),
                new PropertyMetadata(false));

        public static bool GetIsDoubleTapMultiTouchEnabled(FrameworkElement element)
        {
            return (bool)element.GetValue(IsDoubleTapMultiTouchEnabledProperty);
        }

        public static void SetIsDoubleTapMultiTouchEnabled(FrameworkElement element, bool value)
        {
            element.SetValue(IsDoubleTapMultiTouchEnabledProperty, value);
        }

        #endregion

        #region IsHoldEnabled

        public static readonly DependencyProperty IsHoldEnabledProperty =
            DependencyProperty.RegisterAttached("IsHoldEnabled", typeof(bool), typeof(Gesture),
                new PropertyMetadata(false, IsHoldEnabledChanged));

        public static bool GetIsHoldEnabled(FrameworkElement element)
        {
            return (bool)element.GetValue(IsHoldEnabledProperty);
        }

        public static void SetIsHoldEnabled(FrameworkElement element, bool value)
        {
            element.SetValue(IsHoldEnabledProperty, value);
        }

        /// <summary>
        /// Same lifecycle as the tap callbacks, but for a HoldGesture, with the same self-disposal
        /// path through the Disposed handler.
        /// </summary>
        private static void IsHoldEnabledChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            FrameworkElement el = obj as FrameworkElement;
            if (el == null)
                return;

            HoldGesture holdGesture = null;
            List<IGesture> gestureList = GetGestureList(el);
            if (gestureList == null)
            {
                gestureList = new List<IGesture>();
                SetGestureList(el, gestureList);
            }
            else
            {
                holdGesture = gestureList.FirstOrDefault(x => x is HoldGesture) as HoldGesture;
            }

            if ((bool)e.NewValue)
            {
                if (holdGesture == null)
                {
                    holdGesture = new HoldGesture(el);

                    EventHandler dispose = null;
                    dispose = (s, ex) =>
                    {
                        holdGesture.Disposed -= dispose;
                        SetIsHoldEnabled(el, false);
                    };
                    holdGesture.Disposed += dispose;
                    gestureList.Add(holdGesture);
                }
            }
            else
            {
                if (holdGesture != null)
                {
                    holdGesture.Dispose();
                    gestureList.Remove(holdGesture);
                }
            }
        }

        #endregion

        #region HoldEvent

        /// <summary>
        /// Unlike Tap and DoubleTap, the parameter here is the single TapPoint that was held, not a
        /// list.
        /// </summary>
        public static readonly RoutedEvent HoldEvent =
            EventManager.RegisterRoutedEvent("Hold", RoutingStrategy.Bubble, typeof(ParamRoutedEventHandler<object>), typeof(Gesture));

        public static void AddHoldHandler(DependencyObject d, ParamRoutedEventHandler<object> handler)
        {
            FrameworkElement el = d as FrameworkElement;
            if (el != null)
            {
                el.AddHandler(HoldEvent, handler);
            }
        }

        public static void RemoveHoldHandler(DependencyObject d, ParamRoutedEventHandler<object> handler)
        {
            FrameworkElement el = d as FrameworkElement;
            if (el != null)
            {
                el.RemoveHandler(HoldEvent, handler);
            }
        }

        #endregion

        #region IsHoldMultiTouchEnabled

        /// <summary>
        /// Read by HoldGesture on every press; when false, a press with more than one active device
        /// cancels every pending hold.
        /// </summary>
        public static readonly DependencyProperty IsHoldMultiTouchEnabledProperty =
            DependencyProperty.RegisterAttached("IsHoldMultiTouchEnabled", typeof(bool), typeof(Gesture),
                new PropertyMetadata(false));

        public static bool GetIsHoldMultiTouchEnabled(FrameworkElement element)
        {
            return (bool)element.GetValue(IsHoldMultiTouchEnabledProperty);
        }

        public static void SetIsHoldMultiTouchEnabled(FrameworkElement element, bool value)
        {
            element.SetValue(IsHoldMultiTouchEnabledProperty, value);
        }

        #endregion

        #region HoldTime

        /// <summary>
        /// Read on every press and converted to milliseconds for that press's timer, so a change
        /// only affects later presses.
        /// </summary>
        public static readonly DependencyProperty HoldTimeProperty =
            DependencyProperty.RegisterAttached("HoldTime", typeof(TimeSpan), typeof(Gesture),
                new PropertyMetadata(TimeSpan.MinValue));

        public static TimeSpan GetHoldTime(FrameworkElement element)
        {
            return (TimeSpan)element.GetValue(HoldTimeProperty);
        }

        public static void SetHoldTime(FrameworkElement element, TimeSpan value)
        {
            element.SetValue(HoldTimeProperty, value);
        }

        #endregion

        #region Gesture

        /// <summary>
        /// Returns the first recogniser of type T in the element's list. For the gesture classes
        /// here, the result is null when the element has no list or no match.
        /// </summary>
        public static T GetGesture<T>(FrameworkElement el) where T : IGesture
        {
            List<IGesture> gestureList = GetGestureList(el);
            IGesture gesture = null;
            if (gestureList != null)
            {
                gesture = gestureList.FirstOrDefault(x => x is T);
            }

            return (T)gesture;
        }

        /// <summary>
        /// Pulisce tutti i dati del gesto inviluppati nel FrameworkElement
        /// </summary>
        public static void ClearAllDataGesture(FrameworkElement el)
        {
            // Clears pending presses in every recogniser on the element. For the hold recogniser
            // this also stops the running timers, so no Hold is raised for presses cleared here.
            List<IGesture> gestureList = GetGestureList(el);
            if (gestureList != null)
            {
                foreach (var gesture in gestureList)
                {
                    gesture.ClearData();
                }
            }
        }

        /// <summary>
        /// Verifica se è stato premuto sopra un elemento 
        /// </summary>
        /// <param name="parent">Per ottenere queste informazioni l'elemento deve avere il Gesture Tap abilitato</param>
        /// <param name="el">Elemento da verificare se premuto</param>
        public static bool IsTapOverElement(FrameworkElement parent, FrameworkElement el)
        {
            // Requires a TapGesture on parent. It uses the first press still held in that
            // recogniser's list. Inside a Tap handler the completed points are still present,
            // because TouchUp removes them only after raising the event.
            var data = GetGesture<TapGesture>(parent).GetData() as List<TapPoint>;
            if (data == null)
                return false;
            if (!data.Any())
                return false;

            // StartPoint is stored relative to the window, so the point is translated from
            // parent's window into el's coordinates before the hit test.
            Point pointForElement = Window.GetWindow(parent).TranslatePoint(data[0].StartPoint, el);
            if (ControlExtensions.IsPointOverElement(el, pointForElement))
                return true;
            return false;
        }

        #endregion

        /// <summary>
        /// Tracks presses per input device. It fires GestureCompleted when tapCount short, nearly
        /// still presses end close to the same spot within maxMilliseconds. TapGesture and
        /// DoubleTapGesture only pick the count and the time window, and forward the completion as
        /// a routed event.
        /// </summary>
        public abstract class MultiTapGesture : IGesture
        {
            public event ParamEventHandler<object> GestureCompleted;
            public event EventHandler Disposed;

            /// <summary>
            /// Undoes the subscriptions made by the last AddEvents call. It is null when nothing is
            /// attached.
            /// </summary>
            private Action removeGesture;
            /// <summary>
            /// Pending and recently released presses, in press order. Entries leave through
            /// ClearExpiredData, a completed gesture or ClearData.
            /// </summary>
            private List<TapPoint> tapPointList;
            /// <summary>
            /// Hosting window found on load. Moves and releases are read from it, so a pointer that
            /// leaves the element is still tracked.
            /// </summary>
            private Window window;

            protected readonly FrameworkElement element;
            private readonly int tapCount;
            private readonly int maxMilliseconds;
            private bool isDisposed;

            #region PROPERTIES

            public bool IsDisposed
            {
                get { return isDisposed; }
                private set { isDisposed = value; }
            }

            #endregion

            #region CONSTRUCTOR

            /// <summary>
            /// Attaches at once if the element is already loaded; otherwise it waits for Loaded.
            /// </summary>
            public MultiTapGesture(FrameworkElement element, int tapCount, int maxMilliseconds)
            {
                tapPointList = new List<TapPoint>();
                this.element = element;
                this.tapCount = tapCount;
                this.maxMilliseconds = maxMilliseconds;
                AddEvents(element, EventArgs.Empty);
            }

            #endregion

            #region METHODS

            /// <summary>
            /// Runs from the constructor and again on every Loaded. It first undoes the previous
            /// subscriptions so that input handlers are not added twice. It then either waits for
            /// Loaded or, once the element is loaded, hooks presses on the element and moves and
            /// releases on the window. Loaded stays subscribed until Dispose.
            /// </summary>
            private void AddEvents(object sender, EventArgs e)
            {
                // Se removeGesture non à null è necessario
                // eliminare gli eventi.
                if (removeGesture != null) { removeGesture(); }
                removeGesture = null;

                if (element == null)
                    return;

                element.Loaded += AddEvents;
                if (!element.IsLoaded)
                {
                    removeGesture = () =>
                    {
                        element.Loaded -= AddEvents;
                    };
                    IsDisposed = false;
                }
                else
                {
                    window = Window.GetWindow(element);
                    // Without a window, only the Loaded subscription made above is in place.
                    if (window == null)
                        return;

                    // Presses are only taken on the element, so a tap must start on it, while its
                    // moves and release may happen anywhere in the window.
                    element.PreviewMouseLeftButtonDown += TouchDown;
                    element.PreviewTouchDown += TouchDown;

                    // Se eliminato l'elemento bisogna rimuovere gli eventi
                    // dall'elemento per evitare grossi problemi di memoria.
                    element.Unloaded += RemoveEvents;
                    window.PreviewTouchMove += TouchMove;
                    window.PreviewMouseMove += TouchMove;
                    window.PreviewTouchUp += TouchUp;
                    window.PreviewMouseUp += TouchUp;

                    removeGesture = () =>
                    {
                        element.PreviewTouchDown -= TouchDown;
                        element.PreviewMouseLeftButtonDown -= TouchDown;
                        element.Loaded -= AddEvents;
                        element.Unloaded -= RemoveEvents;
                        window.PreviewTouchMove -= TouchMove;
                        window.PreviewMouseMove -= TouchMove;
                        window.PreviewTouchUp -= TouchUp;
                        window.PreviewMouseUp -= TouchUp;
                    };
                    IsDisposed = false;
                }
            }

            private void RemoveEvents(object sender, EventArgs e)
            {
                Dispose();
            }

            /// <summary>
            /// Can be called repeatedly. Subscriptions are undone once, because removeGesture is
            /// then null. Disposed is raised only on the first call after an attach, since
            /// AddEvents resets IsDisposed to false.
            /// </summary>
            public void Dispose()
            {
                if (removeGesture != null)
                {
                    removeGesture();
                }
                removeGesture = null;
                if (!IsDisposed)
                {
                    IsDisposed = true;
                    if (Disposed != null)
                    {
                        Disposed(this, EventArgs.Empty);
                    }
                }
            }

            private void TouchDown(object sender, InputEventArgs e)
            {
                MouseEventArgs mouseEventArgs = e as MouseEventArgs;
                // Mouse events promoted from touch or stylus carry a StylusDevice. Skipping them
                // keeps a single touch from being recorded twice, once as touch and once as mouse.
                if (mouseEventArgs != null && mouseEventArgs.StylusDevice != null)
                {
                    return;
                }

                // Pruning before adding means the count checked on release includes only presses
                // that still qualify.
                ClearExpiredData();

                // A tapCount of 2 reads the double-tap flag; any other count reads the tap flag.
                bool isMultiTouchEnabled = (tapCount == 2)
                    ? Gesture.GetIsDoubleTapMultiTouchEnabled(element)
                    : Gesture.GetIsTapMultiTouchEnabled(element);
                if (!isMultiTouchEnabled)
                {
                    // Several active devices with multi-touch off cancels everything pending, not
                    // just this press.
                    var activeDevices = new List<InputDevice>(ControlExtensions.GetActiveInputDevices(element));
                    if (activeDevices != null && activeDevices.Count > 1)
                    {
                        ClearData();
                        return;
                    }
                }

                // Window coordinates feed the 50-unit distance test on release, and screen
                // coordinates feed the movement measure.
                Point pointForWindow = ControlExtensions.GetPosition(e, window);
                var screenPoint = window.PointToScreen(pointForWindow);

                // A null EndTime marks the press as still down, which is what GetTapPoint looks
                // for.
                var tapPoint = new TapPoint()
                {
                    ID = ControlExtensions.GetDeviceId(e.Device),
                    OriginalSource = e.OriginalSource,
                    StartScreenPoint = screenPoint,
                    StartPoint = pointForWindow,
                    LastPoint = pointForWindow,
                    StartTime = DateTime.Now,
                    MaxMovement = 0
                };

                tapPointList.Add(tapPoint);
            }

            /// <summary>
            /// Only a press still down from the same device is updated, so plain mouse moves with
            /// no press are ignored. MaxMovement keeps the farthest screen distance from the start
            /// of the press.
            /// </summary>
            private void TouchMove(object sender, InputEventArgs e)
            {
                MouseEventArgs mouseEventArgs = e as MouseEventArgs;
                if (mouseEventArgs != null && mouseEventArgs.StylusDevice != null) { return; }

                TapPoint tapPoint = GetTapPoint(e.Device);
                if (tapPoint == null) { return; }

                Point pointForWindow = ControlExtensions.GetPosition(e, window);
                var screenPoint = window.PointToScreen(pointForWindow);

                tapPoint.LastPoint = pointForWindow;
                tapPoint.MaxMovement = Math.Max(tapPoint.MaxMovement, MathExtensions.GetDistance(tapPoint.StartScreenPoint, screenPoint));
            }

            private void TouchUp(object sender, InputEventArgs e)
            {
                MouseEventArgs mouseEventArgs = e as MouseEventArgs;
                if (mouseEventArgs != null && mouseEventArgs.StylusDevice != null) { return; }

                TapPoint tapPoint = GetTapPoint(e.Device);
                if (tapPoint == null)
                    return;

                Point point = ControlExtensions.GetPosition(e, window);
                var screenPoint = window.PointToScreen(point);
                tapPoint.LastPoint = point;
                tapPoint.MaxMovement = Math.Max(tapPoint.MaxMovement, MathExtensions.GetDistance(tapPoint.StartScreenPoint, screenPoint));
                // Once EndTime is set, GetTapPoint no longer returns this entry, so later moves
                // cannot change it.
                tapPoint.EndTime = DateTime.Now;
                // Pruning after EndTime is set applies the duration test to this press too. A
                // press held past the threshold is dropped before the count.
                ClearExpiredData();

                // Counts all entries still held, including earlier released ones, then keeps those
                // that started within 50 window units of this release. Example for
                // DoubleTapGesture: two quick presses 30 units apart, both within 800 ms, give two
                // matches and the gesture fires. If the second press lands 70 units away, only one
                // matches and nothing fires.
                if (tapPointList.Count >= tapCount)
                {
                    var expiredTapPointList = tapPointList.Where(item => MathExtensions.GetDistance(item.StartPoint, point) <= 50).ToList();
                    if (expiredTapPointList.Count >= tapCount)
                    {
                        if (GestureCompleted != null)
                        {
                            GestureCompleted(element, new ParamEventArgs<object>(expiredTapPointList));
                        }
                        // Matched entries are removed only after the event has run, so handlers
                        // still see them through GetData.
                        expiredTapPointList.ForEach(item => tapPointList.Remove(item));
                    }
                }
            }

            /// <summary>
            /// Finds the entry of this device that is still down. Released entries are skipped, so
            /// a device can have several finished entries and at most one match.
            /// </summary>
            private TapPoint GetTapPoint(InputDevice device)
            {
                if (tapPointList == null || tapPointList.Count <= 0)
                    return null;

                string deviceID = ControlExtensions.GetDeviceId(device);

                var tapPoint = tapPointList.Where(item => string.Equals(item.ID, deviceID) && !item.EndTime.HasValue).FirstOrDefault();
                return tapPoint;
            }

            /// <summary>
            /// Walks the list backwards so that RemoveAt never shifts an entry not yet visited. An
            /// entry is dropped if it moved more than 50 screen units, started more than
            /// maxMilliseconds ago, or was released after being held longer than the threshold.
            /// Threshold with integer division: for TapGesture 600 / 1 - 100 * 0 = 600 ms; for
            /// DoubleTapGesture 800 / 2 - 100 * 1 = 300 ms.
            /// </summary>
            private void ClearExpiredData()
            {
                if (tapPointList == null)
                    return;

                // Al primo click elimino i paramentri che non rientrano più nei limiti.
                int threshold = maxMilliseconds / tapCount - 100 * (tapCount - 1);
                DateTime now = DateTime.Now;
                int ind = tapPointList.Count - 1;
                while (ind >= 0)
                {
                    TimeSpan timespan = now - tapPointList[ind].StartTime;
                    if (tapPointList[ind].MaxMovement > 50)
                    {
                        tapPointList.RemoveAt(ind);
                    }
                    else if (timespan.TotalMilliseconds > maxMilliseconds)
                    {
                        tapPointList.RemoveAt(ind);
                    }
                    else if (tapPointList[ind].EndTime.HasValue
                        && (tapPointList[ind].EndTime.Value - tapPointList[ind].StartTime).TotalMilliseconds > threshold)
                    {
                        tapPointList.RemoveAt(ind);
                    }
                    ind--;
                }
            }

            /// <summary>
            /// Forgets all pending presses; the input subscriptions stay in place.
            /// </summary>
            public void ClearData()
            {
                if (tapPointList != null)
                {
                    tapPointList.Clear();
                }
            }

            /// <summary>
            /// Returns the list field itself, so the caller sees later changes made by the
            /// recogniser.
            /// </summary>
            public object GetData()
            {
                return tapPointList;
            }

            #endregion
        }

        /// <summary>
        /// One press ending within 600 ms and within the movement limit raises Tap on the element.
        /// </summary>
        public class TapGesture : MultiTapGesture
        {
            public TapGesture(FrameworkElement element)
                : base(element, 1, 600)
            {
                GestureCompleted += OnGestureCompleted;
            }

            protected void OnGestureCompleted(object sender, ParamEventArgs<object> e)
            {
                element.RaiseEvent(new ParamRoutedEventArgs<object>(e.Parameter, Gesture.TapEvent));
            }
        }

        /// <summary>
        /// Two nearby presses within 800 ms, each released within 300 ms, raise DoubleTap on the
        /// element.
        /// </summary>
        public class DoubleTapGesture : MultiTapGesture
        {
            public DoubleTapGesture(FrameworkElement element)
                : base(element, 2, 800)
            {
                GestureCompleted += OnGestureCompleted;
            }

            protected void OnGestureCompleted(object sender, ParamEventArgs<object> e)
            {
                element.RaiseEvent(new ParamRoutedEventArgs<object>(e.Parameter, Gesture.DoubleTapEvent));
            }
        }

        /// <summary>
        /// Raises Hold once for each press that stays down for HoldTime without moving more than 25
        /// screen units. Unlike the tap recognisers, it decides on a timer started for each press.
        /// Moves and releases can only cancel a hold.
        /// </summary>
        public class HoldGesture : IGesture
        {
            public event EventHandler Disposed;
            public event ParamEventHandler<object> GestureCompleted;

            private Action removeGesture;
            private List<TapPoint> tapPointList;
            private Window window;
            protected readonly FrameworkElement element;
            private bool isDisposed;

            #region PROPERTIES

            public bool IsDisposed
            {
                get { return isDisposed; }
                private set { isDisposed = value; }
            }

            #endregion

            #region CONSTRUCTOR

            /// <summary>
            /// Attaches the same way as MultiTapGesture, then routes its own completion to the Hold
            /// routed event.
            /// </summary>
            public HoldGesture(FrameworkElement elm)
            {
                tapPointList = new List<TapPoint>();
                element = elm;
                AddEvents(element, EventArgs.Empty);
                GestureCompleted += OnGestureCompleted;
            }

            protected void OnGestureCompleted(object sender, ParamEventArgs<object> e)
            {
                element.RaiseEvent(new ParamRoutedEventArgs<object>(e.Parameter, Gesture.HoldEvent));
            }

            #endregion

            #region METHODS

            /// <summary>
            /// Same attach sequence as MultiTapGesture.AddEvents: it undoes the previous
            /// subscriptions, waits for Loaded if needed, and then hooks the element and its
            /// window.
            /// </summary>
            private void AddEvents(object sender, EventArgs e)
            {
                // Se removeGesture non à null è necessario
                // eliminare gli eventi.
                if (removeGesture != null)
                {
                    removeGesture();
                }
                removeGesture = null;

                if (element == null)
                    return;

                element.Loaded += AddEvents;
                if (!element.IsLoaded)
                {
                    removeGesture = () =>
                    {
                        element.Loaded -= AddEvents;
                    };
                    IsDisposed = false;
                }
                else
                {
                    window = Window.GetWindow(element);
                    if (window == null)
                        return;

                    element.PreviewMouseLeftButtonDown += TouchDown;
                    element.PreviewTouchDown += TouchDown;

                    // Se eliminato l'elemento bisogna rimuovere gli eventi
                    // dall'elemento per evitare grossi problemi di memoria.
                    element.Unloaded += RemoveEvents;
                    window.PreviewTouchMove += TouchMove;
                    window.PreviewMouseMove += TouchMove;
                    window.PreviewMouseUp += TouchUp;
                    window.PreviewTouchUp += TouchUp;

                    removeGesture = () =>
                    {
                        element.PreviewTouchDown -= TouchDown;
                        element.PreviewMouseLeftButtonDown -= TouchDown;
                        element.Loaded -= AddEvents;
                        element.Unloaded -= RemoveEvents;
                        window.PreviewTouchMove -= TouchMove;
                        window.PreviewMouseMove -= TouchMove;
                        window.PreviewMouseUp -= TouchUp;
                        window.PreviewTouchUp -= TouchUp;
                    };
                    IsDisposed = false;
                }
            }

            private void RemoveEvents(object sender, EventArgs e)
            {
                Dispose();
            }

            /// <summary>
            /// Same rule as MultiTapGesture.Dispose: subscriptions are undone once, and Disposed is
            /// raised once for each attach.
            /// </summary>
            public void Dispose()
            {
                if (removeGesture != null)
                {
                    removeGesture();
                }
                removeGesture = null;
                if (!IsDisposed)
                {
                    IsDisposed = true;
                    if (Disposed != null)
                    {
                        Disposed(this, EventArgs.Empty);
                    }
                }
            }

            /// <summary>
            /// Stops each press's timer before clearing, so no cleared press can still raise Hold.
            /// </summary>
            public void ClearData()
            {
                if (tapPointList != null)
                {
                    tapPointList.ForEach(item =>
                    {
                        Timeout tapTimeout = item.Data as Timeout;
                        if (tapTimeout != null)
                        {
                            tapTimeout.Stop();
                        }
                    });
                    tapPointList.Clear();
                }
            }

            public object GetData()
            {
                return tapPointList;
            }

            /// <summary>
            /// Checks stylus promotion and multi-touch like the tap recogniser, but does no
            /// time-based pruning, because each press is ended by its own timer, move or release.
            /// </summary>
            private void TouchDown(object sender, InputEventArgs e)
            {
                MouseEventArgs mouseEventArgs = e as MouseEventArgs;
                if (mouseEventArgs != null && mouseEventArgs.StylusDevice != null)
                {
                    return;
                }

                if (!Gesture.GetIsHoldMultiTouchEnabled(element))
                {
                    var activeDevices = new List<InputDevice>(ControlExtensions.GetActiveInputDevices(element));
                    if (activeDevices != null && activeDevices.Count > 1)
                    {
                        ClearData();
                        return;
                    }
                }

                Point pointForWindow = ControlExtensions.GetPosition(e, window);

                var screenPoint = window.PointToScreen(pointForWindow);

                var tapPoint = new TapPoint()
                {
                    ID = ControlExtensions.GetDeviceId(e.Device),
                    OriginalSource = e.OriginalSource,
                    StartScreenPoint = screenPoint,
                    StartPoint = pointForWindow,
                    LastPoint = pointForWindow,
                    StartTime = DateTime.Now,
                    MaxMovement = 0
                };

                // Avvio lo stopwatch da qui, almeno l'utente può riconoscere l'istante in cui avvia il timer.
                var tapTimeout = new Timeout(Gesture.GetHoldTime(element).TotalMilliseconds);
                // When the timer completes, the press is reported as Hold with its own TapPoint
                // and then removed. A later release therefore finds no entry and does nothing.
                tapTimeout.Complete += (d) =>
                {
                    if (GestureCompleted != null)
                    {
                        GestureCompleted(element, new ParamEventArgs<object>(tapPoint));
                    }
                    tapPointList.Remove(tapPoint);
                };

                // Keeping the timer on the TapPoint lets a move, a release or ClearData stop it.
                tapPoint.Data = tapTimeout;
                tapTimeout.Start();

                tapPointList.Add(tapPoint);
            }

            private void TouchMove(object sender, InputEventArgs e)
            {
                MouseEventArgs mouseEventArgs = e as MouseEventArgs;
                if (mouseEventArgs != null && mouseEventArgs.StylusDevice != null)
                {
                    return;
                }

                var tapPoint = GetTapPoint(e.Device);
                if (tapPoint == null)
                    return;

                Point pointForWindow = ControlExtensions.GetPosition(e, window);

                Point screenPoint = window.PointToScreen(pointForWindow);

                tapPoint.LastPoint = pointForWindow;
                tapPoint.MaxMovement = Math.Max(tapPoint.MaxMovement, MathExtensions.GetDistance(tapPoint.StartScreenPoint, screenPoint));

                // The cancel limit of 25 is tighter than the tap recognisers' 50. Removing the
                // entry also makes later moves of this press find nothing.
                if (tapPoint.MaxMovement > 25)
                {
                    tapPointList.Remove(tapPoint);

                    Timeout tapTimeout = tapPoint.Data as Timeout;
                    if (tapTimeout != null)
                    {
                        tapTimeout.Stop();
                    }
                }
            }

            private void TouchUp(object sender, InputEventArgs e)
            {
                MouseEventArgs mouseEventArgs = e as MouseEventArgs;
                if (mouseEventArgs != null && mouseEventArgs.StylusDevice != null)
                {
                    return;
                }

                var tapPoint = GetTapPoint(e.Device);
                if (tapPoint == null)
                    return;

                // Verifico se il timer è attivo o meno.
                // se lo è allora lo fermo.
                Timeout tapTimeout = tapPoint.Data as Timeout;
                // Releasing before HoldTime stops the timer, so no Hold fires for a short press.
                if (tapTimeout != null)
                {
                    tapTimeout.Stop();
                }

                tapPointList.Remove(tapPoint);
            }

            #region PRIVATE METHODS

            /// <summary>
            /// Matches by device only, with no EndTime test. Every exit path removes the entry, so
            /// no released entries remain in this list.
            /// </summary>
            private TapPoint GetTapPoint(InputDevice device)
            {
                if (tapPointList == null || tapPointList.Count <= 0)
                    return null;

                string deviceID = ControlExtensions.GetDeviceId(device);
                return tapPointList.Where(item => string.Equals(item.ID, deviceID)).FirstOrDefault();
            }

            #endregion

            #endregion
        }
    }
}
