/*
 * Scrolls a ScrollViewer by touch manipulation events in place of its built-in panning, with an
 * overscroll "outbound" offset that springs back when the gesture ends. Once loaded and Browsable,
 * AttachManipulationEvents wires four handlers. They go either on this control or, when
 * AttachToParentManipulations finds an ancestor with manipulation enabled, on that ancestor
 * through ControlExtensions.InsertRouteEventHandler. OnManipulationStarting snapshots the offsets
 * and what the touch landed on into info and resets the per-gesture thresholds.
 * OnManipulationDelta decides from direction and distance whether the gesture is a drag, then
 * scrolls from that snapshot. The inertia handler caps velocity, and completion eases
 * OutboundX/OutboundY back to zero.
 */
using Artefact.Animation;
using DravoVo.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace DravoVo
{
    public class ScrollViewerEx : ScrollViewer
    {
        /// <summary>
        /// Raised by OnOutboundChanged for a change to either OutboundX or OutboundY; the event
        /// args carry which property changed and its old and new values.
        /// </summary>
        public event DependencyPropertyChangedEventHandler OutboundChanged;

        /// <summary>
        /// Registered read-only so that only this class can write IsDragging, through the key used
        /// by the private setter; every change raises IsDraggingChanged.
        /// </summary>
        public static readonly DependencyPropertyKey IsDraggingPropertyKey = DependencyProperty.RegisterReadOnly("IsDragging", typeof(bool), typeof(ScrollViewerEx), new PropertyMetadata(false, OnIsDraggingChanged));
        public static readonly DependencyProperty IsDraggingProperty = IsDraggingPropertyKey.DependencyProperty;

        public event DependencyPropertyChangedEventHandler IsDraggingChanged;
        public bool IsDragging
        {
            get { return (bool)GetValue(IsDraggingProperty); }
            private set { SetValue(IsDraggingPropertyKey, value); }
        }
        private static void OnIsDraggingChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) => (d as ScrollViewerEx).OnIsDraggingChanged(e);
        private void OnIsDraggingChanged(DependencyPropertyChangedEventArgs e)
        {
            IsDraggingChanged?.Invoke(this, e);
        }

        /// <summary>
        /// Hides the inherited PanningMode inside this class, which is why AttachManipulationEvents
        /// writes the inherited property explicitly through base.PanningMode.
        /// </summary>
        private PanningMode PanningMode { get; set; }

        /// <summary>
        /// Angle tolerance handed to MathExtensions.IsHorizontal and IsVertical while a gesture is
        /// still undecided, to judge whether it runs along a scroll axis; the default is 20.
        /// </summary>
        public static readonly DependencyProperty DragAngleProperty = DependencyProperty.Register("DragAngle", typeof(int), typeof(ScrollViewerEx), new PropertyMetadata(20));
        public int DragAngle
        {
            get { return (int)GetValue(DragAngleProperty); }
            set { SetValue(DragAngleProperty, value); }
        }

        /// <summary>
        /// Cap on the inertia's initial linear velocity, applied through
        /// MathExtensions.LimitVector; a value of zero or less leaves the inertia settings
        /// untouched in OnManipulationInertiaStarting.
        /// </summary>
        public static readonly DependencyProperty MaxVelocityProperty = DependencyProperty.Register("MaxVelocity", typeof(double), typeof(ScrollViewerEx), new PropertyMetadata(3.5));
        public double MaxVelocity
        {
            get { return (double)GetValue(MaxVelocityProperty); }
            set { SetValue(MaxVelocityProperty, value); }
        }

        /// <summary>
        /// Duration passed to ScrollHorizontalTo/ScrollVerticalTo on each delta; exactly 0 makes
        /// the offset jump straight to the target through
        /// ScrollToHorizontalOffset/ScrollToVerticalOffset instead.
        /// </summary>
        public static readonly DependencyProperty AnimationTimeProperty = DependencyProperty.Register("AnimationTime", typeof(double), typeof(ScrollViewerEx), new PropertyMetadata(0.1));
        public double AnimationTime
        {
            get { return (double)GetValue(AnimationTimeProperty); }
            set { SetValue(AnimationTimeProperty, value); }
        }

        /// <summary>
        /// When false, GetOutboundX and GetOutboundY return 0, so dragging past the ends produces
        /// no outbound value and no outbound inertia boost.
        /// </summary>
        public static readonly DependencyProperty BounceProperty = DependencyProperty.Register("Bounce", typeof(bool), typeof(ScrollViewerEx), new PropertyMetadata(true));
        public bool Bounce
        {
            get { return (bool)GetValue(BounceProperty); }
            set { SetValue(BounceProperty, value); }
        }

        /// <summary>
        /// Read only inside AttachManipulationEvents, which runs only from SetBrowsable, so a
        /// change takes effect on the next load or the next Browsable toggle.
        /// </summary>
        public static readonly DependencyProperty AttachToParentManipulationsProperty = DependencyProperty.RegisterAttached("AttachToParentManipulations", typeof(bool), typeof(ScrollViewerEx), new PropertyMetadata(true));
        public bool AttachToParentManipulations
        {
            get { return (bool)GetValue(AttachToParentManipulationsProperty); }
            set { SetValue(AttachToParentManipulationsProperty, value); }
        }

        public static void SetAttachToParentManipulations(DependencyObject element, bool value) => element.SetValue(AttachToParentManipulationsProperty, value);

        public bool GetAttachToParentManipulations(DependencyObject element) => (bool)element.GetValue(AttachToParentManipulationsProperty);

        /// <summary>
        /// Overscroll amount computed by GetOutboundX while a panel drag sits past either
        /// horizontal end; a magnitude over 10 triggers the stronger inertia deceleration, and
        /// completion eases it back to 0.
        /// </summary>
        public static readonly DependencyProperty OutboundXProperty = DependencyProperty.Register("OutboundX", typeof(double), typeof(ScrollViewerEx), new PropertyMetadata(0.0, new PropertyChangedCallback(OnOutboundChanged)));
        public double OutboundX
        {
            get { return (double)GetValue(OutboundXProperty); }
            set { SetValue(OutboundXProperty, value); }
        }
        private static void OnOutboundChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) => (d as ScrollViewerEx).OnOutboundChanged(e);
        private void OnOutboundChanged(DependencyPropertyChangedEventArgs e)
        {
            OutboundChanged?.Invoke(this, e);
        }

        public static readonly DependencyProperty OutboundYProperty = DependencyProperty.Register("OutboundY", typeof(double), typeof(ScrollViewerEx), new PropertyMetadata(0.0, new PropertyChangedCallback(OnOutboundChanged)));
        public double OutboundY
        {
            get { return (double)GetValue(OutboundYProperty); }
            set { SetValue(OutboundYProperty, value); }
        }

        /// <summary>
        /// When false, any inertial delta that reaches the drag stage calls e.Complete(), so the
        /// gesture stops as soon as the finger lifts.
        /// </summary>
        public static readonly DependencyProperty EnableInertiaProperty = DependencyProperty.Register("EnableInertia", typeof(bool), typeof(ScrollViewerEx), new PropertyMetadata(true));
        public bool EnableInertia
        {
            get { return (bool)GetValue(EnableInertiaProperty); }
            set { SetValue(EnableInertiaProperty, value); }
        }

        /// <summary>
        /// When true, every delta with a usable input position counts as a drag, skipping the
        /// finger-count, visible-area and direction checks.
        /// </summary>
        public static readonly DependencyProperty ForceDragProperty = DependencyProperty.Register("ForceDrag", typeof(bool), typeof(ScrollViewerEx), new PropertyMetadata(false));
        public bool ForceDrag
        {
            get { return (bool)GetValue(ForceDragProperty); }
            set { SetValue(ForceDragProperty, value); }
        }

        /// <summary>
        /// Fraction from 0 to 1 compared against GetVisiblePercentageArea; a single-finger gesture
        /// not on a thumb is dropped when less than this fraction is visible (default 0.1, i.e.
        /// under 10%).
        /// </summary>
        public static readonly DependencyProperty MinDragVisibleAreaProperty = DependencyProperty.Register("MinDragVisibleArea", typeof(double), typeof(ScrollViewerEx), new PropertyMetadata(0.1));
        public double MinDragVisibleArea
        {
            get { return (double)GetValue(MinDragVisibleAreaProperty); }
            set { SetValue(MinDragVisibleAreaProperty, value); }
        }

        /// <summary>
        /// Flags that let an axis be handled even when the extent does not exceed the viewport on
        /// that axis.
        /// </summary>
        public static readonly DependencyProperty ScrollModeProperty = DependencyProperty.Register("ScrollMode", typeof(ScrollMode), typeof(ScrollViewerEx), new PropertyMetadata(ScrollMode.Auto));
        public ScrollMode ScrollMode
        {
            get { return (ScrollMode)GetValue(ScrollModeProperty); }
            set { SetValue(ScrollModeProperty, value); }
        }

        /// <summary>
        /// Toggles the manipulation hookup and hit testing; before load the callback does nothing,
        /// and Control_Load applies the current value.
        /// </summary>
        public static readonly DependencyProperty BrowsableProperty = DependencyProperty.Register("Browsable", typeof(bool), typeof(ScrollViewerEx), new PropertyMetadata(true, OnBrowsableChanged));
        public bool Browsable
        {
            get { return (bool)GetValue(BrowsableProperty); }
            set { SetValue(BrowsableProperty, value); }
        }
        private static void OnBrowsableChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) => (d as ScrollViewerEx).SetBrowsable((bool)e.NewValue);

        /// <summary>
        /// Undo closure for whichever hookup AttachManipulationEvents last made; it is invoked and
        /// cleared before any new hookup, so at most one set of handlers is live.
        /// </summary>
        private Action detachActions;

        /// <summary>
        /// Null means this control handles its own manipulation; otherwise it is the ancestor whose
        /// manipulation events drive scrolling and whose RenderTransform is compensated.
        /// </summary>
        private FrameworkElement parentManipulatorElement;
        /// <summary>
        /// Nearest Panel above this control or above the ancestor; it serves as manipulation
        /// container in self mode and as the clipping rectangle in GetVisiblePercentageArea.
        /// </summary>
        private Panel manipulatorContainer;
        /// <summary>
        /// Scroll bars collected at attach time; GetInputScrollBar tests only these, so it returns
        /// null before the first attach.
        /// </summary>
        private List<ScrollBar> scrollBars;

        /// <summary>
        /// Per-gesture thresholds set in OnManipulationStarting: 0 / int.MaxValue in self mode, so
        /// any movement drags; 5 / 20 under an ancestor, so a drag needs some travel and little
        /// cross-axis movement.
        /// </summary>
        private int maxOppositeTranslate = 0;
        private int minTranslate = 0;

        /// <summary>
        /// Snapshot of offsets, hit position, thumb density and visible fraction taken at gesture
        /// start; stays null until the first OnManipulationStarting.
        /// </summary>
        private InputScrollInfo info = null;
        /// <summary>
        /// Largest absolute cumulative translation seen on each axis during the current gesture,
        /// used to reject drags once the cross axis has moved too far.
        /// </summary>
        private Size maxMovement = new Size();

        private Point movement = new Point(0, 0);
        /// <summary>
        /// Ensures e.StartInertia is called at most once per gesture for an out-of-bounds position;
        /// reset at start and set by the inertia handler.
        /// </summary>
        private bool outboundInertiaStarted = false;

        /// <summary>
        /// Attachment waits for Loaded because the ancestor and child scroll bar searches need the
        /// visual tree.
        /// </summary>
        public ScrollViewerEx() : base()
        {
            this.Loaded += Control_Load;
            this.Unloaded += Control_Unload;
        }

        protected void Control_Load(object sender, RoutedEventArgs e)
        {
            this.SetBrowsable(Browsable);
        }

        protected void Control_Unload(object sender, RoutedEventArgs e)
        {
            this.DetachManipulationEvents();
        }

        /// <summary>
        /// Invokes any previous detach first, so repeated calls swap handlers rather than stacking
        /// them.
        /// </summary>
        protected void AttachManipulationEvents()
        {
            detachActions?.Invoke();
            detachActions = null;

            parentManipulatorElement = AttachToParentManipulations ? this.FindRecursiveParent<FrameworkElement>(el => el.IsManipulationEnabled) : null;
            scrollBars = this.FindRecursiveChilds<ScrollBar>();
            // Built-in panning is switched off so it does not compete with these manipulation
            // handlers.
            base.PanningMode = PanningMode.None;

            if (parentManipulatorElement == null)
            {
                manipulatorContainer = this.FindRecursiveParent<Panel>();
                // Self mode: enabling manipulation here makes WPF raise the manipulation events on
                // this control, and the detach closure turns it back off.
                this.IsManipulationEnabled = true;

                ManipulationStarting += new EventHandler<ManipulationStartingEventArgs>(OnManipulationStarting);
                ManipulationInertiaStarting += new EventHandler<ManipulationInertiaStartingEventArgs>(OnManipulationInertiaStarting);
                ManipulationDelta += new EventHandler<ManipulationDeltaEventArgs>(OnManipulationDelta);
                ManipulationCompleted += new EventHandler<ManipulationCompletedEventArgs>(OnManipulationComplete);
                detachActions = () =>
                {
                    ManipulationStarting -= OnManipulationStarting;
                    ManipulationInertiaStarting -= OnManipulationInertiaStarting;
                    ManipulationDelta -= OnManipulationDelta;
                    ManipulationCompleted -= OnManipulationComplete;
                    this.IsManipulationEnabled = false;
                };
            }
            else
            {
                manipulatorContainer = parentManipulatorElement.FindRecursiveParent<Panel>();
                // Ancestor mode: manipulation stays off on this control so the ancestor owns the
                // gesture, and this control only listens to the ancestor's events.
                this.IsManipulationEnabled = false;

                EventHandler<ManipulationStartingEventArgs> startingManipulation = new EventHandler<ManipulationStartingEventArgs>(OnManipulationStarting);
                ControlExtensions.InsertRouteEventHandler(parentManipulatorElement, nameof(ManipulationStarting), startingManipulation);
                EventHandler<ManipulationDeltaEventArgs> deltaManipulation = new EventHandler<ManipulationDeltaEventArgs>(OnManipulationDelta);
                ControlExtensions.InsertRouteEventHandler(parentManipulatorElement, nameof(ManipulationDelta), deltaManipulation);
                EventHandler<ManipulationInertiaStartingEventArgs> inertiaStartingManipulation = new EventHandler<ManipulationInertiaStartingEventArgs>(OnManipulationInertiaStarting);
                ControlExtensions.InsertRouteEventHandler(parentManipulatorElement, nameof(ManipulationInertiaStarting), inertiaStartingManipulation);
                EventHandler<ManipulationCompletedEventArgs> completeManipulation = new EventHandler<ManipulationCompletedEventArgs>(OnManipulationComplete);
                ControlExtensions.InsertRouteEventHandler(parentManipulatorElement, nameof(ManipulationCompleted), completeManipulation);
                // The handlers were kept in locals so that the detach closure removes the very
                // same delegate instances it registered.
                detachActions = () =>
                {
                    parentManipulatorElement.ManipulationStarting -= startingManipulation;
                    parentManipulatorElement.ManipulationDelta -= deltaManipulation;
                    parentManipulatorElement.ManipulationInertiaStarting -= inertiaStartingManipulation;
                    parentManipulatorElement.ManipulationCompleted -= completeManipulation;
                };
            }
        }

        /// <summary>
        /// Runs on Unloaded and when Browsable turns false; safe to call when nothing is attached.
        /// </summary>
        protected void DetachManipulationEvents()
        {
            detachActions?.Invoke();
            detachActions = null;
        }

        /// <summary>
        /// Attaches or detaches handlers and sets IsHitTestVisible to match; before load it does
        /// nothing at all, leaving hit testing unchanged too.
        /// </summary>
        public void SetBrowsable(bool value)
        {
            if (!this.IsLoaded)
                return;

            if (value)
                AttachManipulationEvents();
            else
                DetachManipulationEvents();

            this.IsHitTestVisible = value;
        }

        /// <summary>
        /// Stops running scroll animations and outbound eases so a new gesture measures from the
        /// current resting offsets.
        /// </summary>
        public void OnManipulationStarting(object sender, ManipulationStartingEventArgs e)
        {
            this.ResetScrollAnimations();
            ArtefactAnimator.StopEase(this, OutboundXProperty, OutboundYProperty);

            outboundInertiaStarted = false;

            // Translation-only, single-touch mode is forced in self mode or under a ScrollViewer
            // ancestor; any other ancestor keeps its own manipulation mode.
            if (parentManipulatorElement == null || parentManipulatorElement is ScrollViewer)
            {
                e.Mode = ManipulationModes.Translate;
                e.IsSingleTouchEnabled = true;
            }

            maxMovement = new Size(0, 0);
            movement = new Point(0, 0);

            info = new InputScrollInfo()
            {
                Value = new Point(HorizontalOffset, VerticalOffset),
                InputPosition = this.GetInputPosition(e),
                ThumbDensity = this.GetThumbDensity(e),
                VisibleArea = this.GetVisiblePercentageArea()
            };

            // In self mode translations are measured relative to the container Panel and the event
            // is marked handled so it goes no further.
            if (parentManipulatorElement == null)
            {
                e.ManipulationContainer = manipulatorContainer;
                e.Handled = true;
                minTranslate = 0;
                maxOppositeTranslate = int.MaxValue;
            }
            else
            {
                minTranslate = 5;
                maxOppositeTranslate = 20;
            }

            // Focus is taken only when the control is focusable, so keyboard input follows the
            // touched scroller.
            if (this.Focusable)
            {
                this.Focus();
            }

            IsDragging = false;
        }

        /// <summary>
        /// Each delta computes the target offset from the start snapshot plus the cumulative
        /// translation rather than adding incremental deltas, so rounding does not accumulate
        /// across events.
        /// </summary>
        public void OnManipulationDelta(object sender, ManipulationDeltaEventArgs e)
        {
            // With no usable input, self mode swallows the event while ancestor mode leaves it
            // unhandled for the ancestor.
            if (info == null || info.InputPosition == ScrollInputPosition.None)
            {
                if (parentManipulatorElement == null)
                    e.Handled = true;
                return;
            }

            if (ForceDrag)
            {
                IsDragging = true;
            }
            else
            {
                // A multi-finger gesture under a non-ScrollViewer ancestor is dropped;
                // InputPosition stays None until the next start, so the rest of the gesture is
                // ignored.
                int fingerCount = e.Manipulators.Count();
                if (fingerCount > 1)
                {
                    if (parentManipulatorElement != null && !(parentManipulatorElement is ScrollViewer))
                    {
                        info.InputPosition = ScrollInputPosition.None;
                        IsDragging = false;
                    }
                }
                else if (!IsDragging && fingerCount == 1)
                {
                    // A thumb press drags at once; a panel or scrollbar gesture is dropped when
                    // too little of the control lies inside the container.
                    if (info.InputPosition == ScrollInputPosition.Thumb)
                    {
                        IsDragging = true;
                    }
                    else if (info.VisibleArea < MinDragVisibleArea)
                    {
                        info.InputPosition = ScrollInputPosition.None;
                        IsDragging = false;
                    }
                }
            }

            if (info.InputPosition == ScrollInputPosition.None)
            {
                if (parentManipulatorElement == null)
                    e.Handled = true;
                return;
            }

            // Identity in self mode; under an ancestor, its decomposed RenderTransform supplies
            // the rotation and scale that the translation is corrected for.
            Transformation2D transformManip = new Transformation2D() { Rotation = 0, ScaleX = 1, ScaleY = 1, X = 0, Y = 0 };
            if (parentManipulatorElement != null)
            {
                transformManip = parentManipulatorElement.RenderTransform.Decompose2D();
            }

            Point startValue = info.Value;

            // The cumulative translation is rotated by the ancestor's rotation so that it lines up
            // with this control's axes.
            Vector delta = MathExtensions.RotateVector(e.CumulativeManipulation.Translation, transformManip.Rotation);

            maxMovement.Width = Math.Max(Math.Abs(delta.X), maxMovement.Width);
            maxMovement.Height = Math.Max(Math.Abs(delta.Y), maxMovement.Height);

            if (minTranslate <= 0)
            {
                IsDragging = true;
            }

            // Scale compensation uses ScaleY for both axes; for example, an ancestor scaled by 2
            // gives multip 0.5, halving the scroll per unit of translation.
            double multip = 1 / transformManip.ScaleY;

            // The horizontal axis is handled when content is wider than the viewport or ScrollMode
            // includes Horizontal.
            if (this.ExtentWidth > this.ActualWidth || this.ScrollMode.HasFlag(ScrollMode.Horizontal))
            {
                // An undecided gesture becomes a horizontal drag only if the cross-axis travel
                // stays under maxOppositeTranslate and the direction fits DragAngle; below 5 units
                // it is only marked handled.
                if (!IsDragging && maxMovement.Height < maxOppositeTranslate && MathExtensions.IsHorizontal(delta, DragAngle))
                {
                    if (delta.Length >= 5)
                        IsDragging = true;
                    else
                        e.Handled = true;
                }

                if (IsDragging)
                {
                    // The speed factor is 0 on a scrollbar track, so pressing there scrolls
                    // nothing; -PanningRatio on the panel, so content follows the finger; Thumb
                    // Density on a thumb. For example, panel with PanningRatio 1, start 100,
                    // delta.X +30, scale 1 gives strt = 100 - 30 = 70.
                    double multipLeft = info.InputPosition == ScrollInputPosition.Scrollbar ? 0 : (info.InputPosition == ScrollInputPosition.Panel ? -PanningRatio : info.ThumbDensity);
                    double speed = multipLeft * multip;

                    double strt = System.Math.Round(startValue.X + speed * delta.X, 1);
                    // The outbound value is taken from the current offset before scrolling and
                    // again on each animation update, so it tracks the offset as it moves.
                    OutboundX = GetOutboundX(ScrollViewerUtils.GetHorizontalOffset(this));
                    if (AnimationTime == 0)
                        ScrollToHorizontalOffset(strt);
                    else
                        this.ScrollHorizontalTo(strt, AnimationTime, AnimationTransitions.SineEaseOut).OnUpdate((sx, ex) =>
                        {
                            OutboundX = GetOutboundX(ScrollViewerUtils.GetHorizontalOffset(this));
                        });
                }
            }

            if (this.ExtentHeight > this.ActualHeight || this.ScrollMode.HasFlag(ScrollMode.Vertical))
            {
                if (!IsDragging && maxMovement.Width < maxOppositeTranslate && MathExtensions.IsVertical(delta, DragAngle))
                {
                    // The vertical check uses minTranslate, which is 5 under an ancestor, matching
                    // the fixed 5 on the horizontal side.
                    if (delta.Length < minTranslate)
                        e.Handled = true;
                    else
                        IsDragging = true;
                }

                if (IsDragging)
                {
                    double multipTop = info.InputPosition == ScrollInputPosition.Scrollbar ? 0 : (info.InputPosition == ScrollInputPosition.Panel ? -PanningRatio : info.ThumbDensity);
                    double speed = multipTop * multip;
                    double stry = System.Math.Round(startValue.Y + speed * delta.Y, 1);
                    OutboundY = GetOutboundY(ScrollViewerUtils.GetVerticalOffset(this));
                    if (AnimationTime == 0)
                        ScrollToVerticalOffset(stry);
                    else
                        this.ScrollVerticalTo(stry, AnimationTime, AnimationTransitions.SineEaseOut).OnUpdate((sx, ex) =>
                        {
                            OutboundY = GetOutboundY(ScrollViewerUtils.GetVerticalOffset(this));
                        });
                }
            }

            // No drag recognised on either axis: self mode swallows the event, ancestor mode lets
            // the ancestor handle it.
            if (!IsDragging)
            {
                if (parentManipulatorElement == null)
                    e.Handled = true;
                return;
            }

            // Once this control has taken the gesture, the ancestor's IsInManipulation flag is
            // cleared through ManipulationUtils' key.
            if (parentManipulatorElement != null && ManipulationUtils.GetIsInManipulation(parentManipulatorElement))
            {
                parentManipulatorElement.SetValue(ManipulationUtils.IsInManipulationPropertyKey, false);
            }

            // In the inertial phase, EnableInertia false ends the gesture; otherwise an outbound
            // magnitude over 10 calls StartInertia, only once per gesture.
            if (e.IsInertial)
            {
                if (!EnableInertia)
                {
                    e.Complete();
                }
                else if (!outboundInertiaStarted && (Math.Abs(OutboundX) > 10 || Math.Abs(OutboundY) > 10))
                {
                    outboundInertiaStarted = true;
                    e.StartInertia();
                }
            }

            e.Handled = true;
        }

        /// <summary>
        /// The event handler for the ManipulationInertiaStarting event. This sets the behavior
        /// of the manipulation inertia by determining how quickly the object should decelerate, thus
        /// making it seem as if the object does in fact have mass that is being overcome.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">Arguments for the manipulation inertia starting event.</param>
        public void OnManipulationInertiaStarting(object sender, ManipulationInertiaStartingEventArgs e)
        {
            // Only a recognised drag with a positive MaxVelocity adjusts inertia; when past bounds
            // (outbound over 10 on either axis), deceleration is ten times PanningDeceleration so
            // the bounce stops quickly.
            if (IsDragging && MaxVelocity > 0)
            {
                bool outbound = Math.Abs(OutboundX) > 10 || Math.Abs(OutboundY) > 10;
                outboundInertiaStarted = outbound;

                Vector lv = MathExtensions.LimitVector(e.InitialVelocities.LinearVelocity, MaxVelocity);
                e.TranslationBehavior.InitialVelocity = lv;

                e.TranslationBehavior.DesiredDeceleration = PanningDeceleration * (outbound ? 10 : 1);
                e.Handled = true;
            }

            // Self mode always marks the event handled, even when the inertia settings were left
            // unchanged.
            if (parentManipulatorElement == null)
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// After a drag both outbound values ease to 0 with a 0.3 sine ease-out and IsDragging
        /// resets; the handler is a no-op for non-drag gestures apart from Handled.
        /// </summary>
        public void OnManipulationComplete(object sender, ManipulationCompletedEventArgs e)
        {
            if (IsDragging)
            {
                ArtefactAnimator.AddEase(this, OutboundYProperty, 0, 0.3, AnimationTransitions.SineEaseOut);
                ArtefactAnimator.AddEase(this, OutboundXProperty, 0, 0.3, AnimationTransitions.SineEaseOut);
                IsDragging = false;
            }

            if (parentManipulatorElement == null)
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Classifies the touch point: None outside this control, Thumb over a scroll bar's thumb,
        /// Scrollbar elsewhere on a collected scroll bar, and Panel otherwise.
        /// </summary>
        private ScrollInputPosition GetInputPosition(InputEventArgs e)
        {
            if (!e.IsOverElement(this))
                return ScrollInputPosition.None;

            ScrollBar scrollBar = GetInputScrollBar(e);
            if (scrollBar != null)
            {
                Thumb thumb = scrollBar.FindRecursiveChild<Thumb>();
                if (thumb != null)
                {
                    if (e.IsOverElement(thumb))
                        return ScrollInputPosition.Thumb;
                }

                return ScrollInputPosition.Scrollbar;
            }

            return ScrollInputPosition.Panel;
        }

        /// <summary>
        /// Reads the Track's non-public Density property through reflection; it returns 0 when the
        /// input is not over a scroll bar or no Track or property is found.
        /// </summary>
        private double GetThumbDensity(InputEventArgs e)
        {
            ScrollBar scrollBar = GetInputScrollBar(e);
            if (scrollBar != null)
            {
                Track track = scrollBar.FindRecursiveChild<Track>();
                if (track != null)
                {
                    PropertyInfo p = track.GetType().GetProperty("Density", BindingFlags.NonPublic | BindingFlags.Instance);
                    if (p != null)
                    {
                        return (double)p.GetValue(track);
                    }
                }
            }
            return 0;
        }

        /// <summary>
        /// Fraction of this control's bounds, transformed by the ancestor's RenderTransform, that
        /// lies inside the container rectangle; 1 in self mode or when the container is missing or
        /// has no size. For example, an area of 20000 with 2000 inside gives 0.1, not below the
        /// default minimum because the comparison is strict.
        /// </summary>
        private double GetVisiblePercentageArea()
        {
            if (parentManipulatorElement == null)
                return 1;

            if (manipulatorContainer == null)
                return 1;

            Size containerSize = new Size(manipulatorContainer.ActualWidth, manipulatorContainer.ActualHeight);

            if (containerSize.IsEmpty)
                return 1;

            if (containerSize.Width <= 0)
                return 1;
            if (containerSize.Height <= 0)
                return 1;

            RectangleGeometry gsv = new RectangleGeometry(this.GetBounds(parentManipulatorElement), 0, 0,
                new MatrixTransform(parentManipulatorElement.RenderTransform.Value));
            Geometry gc = new RectangleGeometry(new Rect(0, 0, containerSize.Width, containerSize.Height));

            return new CombinedGeometry(GeometryCombineMode.Intersect, gc, gsv).GetArea() / gsv.GetArea();
        }

        /// <summary>
        /// Returns the first collected scroll bar the input is over, or null when none is or
        /// nothing has been collected yet.
        /// </summary>
        private ScrollBar GetInputScrollBar(InputEventArgs e)
        {
            if (scrollBars == null)
                return null;

            foreach (ScrollBar scrollBar in scrollBars)
            {
                if (e.IsOverElement(scrollBar))
                {
                    return scrollBar;
                }
            }
            return null;
        }

        /// <summary>
        /// Outbound is produced only for panel drags with Bounce on, and it grows as a square root:
        /// x = -10 gives sqrt(100) = 10, while x = ScrollableWidth + 40 gives -sqrt(400) = -20. So
        /// the offset must overshoot by more than 10 to pass the &gt; 10 inertia threshold.
        /// Requires info to be set, which OnManipulationDelta guarantees.
        /// </summary>
        private double GetOutboundX(double xPosition)
        {
            if (!Bounce)
                return 0;

            if (info.InputPosition == ScrollInputPosition.Panel)
            {
                if (xPosition < 0)
                    return Math.Sqrt(Math.Abs(xPosition / 0.1));
                else if (xPosition > this.ScrollableWidth)
                    return -Math.Sqrt(Math.Abs((xPosition - this.ScrollableWidth) / 0.1));
            }
            return 0;
        }

        /// <summary>
        /// Vertical counterpart of GetOutboundX: positive above the top, negative past
        /// ScrollableHeight, and 0 within range, for non-panel input, or with Bounce off.
        /// </summary>
        private double GetOutboundY(double yPosition)
        {
            if (!Bounce)
                return 0;

            if (info.InputPosition == ScrollInputPosition.Panel)
            {
                if (yPosition < 0)
                    return Math.Sqrt(Math.Abs(yPosition / 0.1));
                else if (yPosition > this.ScrollableHeight)
                    return -Math.Sqrt(Math.Abs((yPosition - this.ScrollableHeight) / 0.1));
            }
            return 0;
        }
    }
}
