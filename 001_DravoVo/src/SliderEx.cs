/*
 * Turns touch manipulations into changes of the inherited Slider Value, either on the slider
 * itself or by piggybacking on the nearest ancestor that already has manipulation enabled. Loading
 * picks the mode and stores a detach delegate that unloading, or the next load, runs.
 * ManipulationStarting takes a per-gesture snapshot (start value, what was touched,
 * value-per-pixel density, visible fraction). ManipulationDelta uses that snapshot to decide
 * whether a drag has begun and to map the cumulative translation to a clamped value. Inertia
 * starting caps the drag speed, and completion ends the drag and raises DragCompleted.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Artefact.Animation;
using DravoVo.Utils;

namespace DravoVo
{
    /// <summary>
    /// A Slider whose value follows touch drags, with optional easing and inertia, and which can
    /// share the gesture with a pannable parent.
    /// </summary>
    public class SliderEx : Slider
    {
        #region Dependency Properties

        public static readonly DependencyProperty IsDraggingProperty;
        public static readonly DependencyProperty ForceDragProperty;
        public static readonly DependencyProperty DragAngleProperty;
        public static readonly DependencyProperty PanningDecelerationProperty;
        public static readonly DependencyProperty AnimationTimeProperty;
        public static readonly DependencyProperty MaxVelocityProperty;
        public static readonly DependencyProperty SliderSizeProperty;
        public static readonly DependencyProperty SliderColorProperty;
        public static readonly DependencyProperty AttachToParentManipulationsProperty;

        #endregion

        #region Fields

        /// <summary>
        /// Undoes whichever event wiring Control_Load did; null when nothing is attached.
        /// </summary>
        private Action detachActions;
        /// <summary>
        /// Nearest ancestor with IsManipulationEnabled when parent mode is active, otherwise null;
        /// most handlers branch on this to decide whether to claim the event.
        /// </summary>
        private FrameworkElement parentManipulatorElement;
        private Panel manipulatorContainer;
        private Thumb thumb;
        /// <summary>
        /// Snapshot taken in OnManipulationStarting and read by every later delta of the same
        /// gesture; its InputPosition is set to None to abandon the gesture.
        /// </summary>
        private InputSliderInfo info;
        /// <summary>
        /// Largest absolute drag distance seen on each axis during the current gesture; it only
        /// grows, so one sideways wobble can stop a drag from starting.
        /// </summary>
        private Size maxMovement;
        private Point movement;

        #endregion

        #region Events

        /// <summary>
        /// Raised only when a gesture that actually dragged the value ends.
        /// </summary>
        public event EventHandler DragCompleted;
        public event DependencyPropertyChangedEventHandler IsDraggingChanged;

        #endregion


        #region Dependency Properties
        public bool IsDragging
        {
            get { return (bool)GetValue(IsDraggingProperty); }
            set { SetValue(IsDraggingProperty, value); }
        }

        /// <summary>
        /// Property-changed callback, so IsDraggingChanged fires only on real transitions, not on
        /// repeated sets to the same value.
        /// </summary>
        private static void OnIsDraggingChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
                ((SliderEx)d).OnIsDraggingChanged(e);
        }
        private void OnIsDraggingChanged(DependencyPropertyChangedEventArgs e)
        {
            if (IsDraggingChanged != null)
            {
                IsDraggingChanged(this, e);
            }

        }

        /// <summary>
        /// When true (the default), any movement on the slider starts a drag at once, bypassing the
        /// thumb, multi-touch and visibility checks.
        /// </summary>
        public bool ForceDrag
        {
            get { return (bool)GetValue(ForceDragProperty); }
            set { SetValue(ForceDragProperty, value); }
        }

        /// <summary>
        /// Angular tolerance passed to the IsHorizontal/IsVertical checks that decide whether a
        /// gesture is aimed along the slider.
        /// </summary>
        public int DragAngle
        {
            get { return (int)GetValue(DragAngleProperty); }
            set { SetValue(DragAngleProperty, value); }
        }

        public double PanningDeceleration
        {
            get { return (double)GetValue(PanningDecelerationProperty); }
            set { SetValue(PanningDecelerationProperty, value); }
        }

        public double AnimationTime
        {
            get { return (double)GetValue(AnimationTimeProperty); }
            set { SetValue(AnimationTimeProperty, value); }
        }

        public double MaxVelocity
        {
            get { return (double)GetValue(MaxVelocityProperty); }
            set { SetValue(MaxVelocityProperty, value); }
        }

        public double SliderSize
        {
            get { return (double)GetValue(SliderSizeProperty); }
            set { SetValue(SliderSizeProperty, value); }
        }

        /// <summary>
        /// SliderSize and SliderColor are registered as attached properties, so these accessors
        /// work on any element, not just a SliderEx.
        /// </summary>
        public static void SetSliderSize(DependencyObject element, double value)
        {
            element.SetValue(SliderSizeProperty, value);
        }
        public double GetSliderSize(DependencyObject element)
        {
            return (double)element.GetValue(SliderSizeProperty);
        }

        public Brush SliderColor
        {
            get { return (Brush)GetValue(SliderColorProperty); }
            set { SetValue(SliderColorProperty, value); }
        }

        public static void SetSliderColor(DependencyObject element, Brush value)
        {
            element.SetValue(SliderColorProperty, value);
        }

        public static Brush GetSliderColor(DependencyObject element)
        {
            return (Brush)element.GetValue(SliderColorProperty);
        }

        public bool AttachToParentManipulations
        {
            get { return (bool)GetValue(AttachToParentManipulationsProperty); }
            set { SetValue(AttachToParentManipulationsProperty, value); }
        }
        #endregion

        #region Static Constructor


        /// <summary>
        /// Registers every property with its default: ForceDrag true, DragAngle 20, deceleration
        /// 0.003, easing time 0.3, max velocity 3.5, size 15, black brush, and parent attachment
        /// on.
        /// </summary>
        static SliderEx()
        {
            IsDraggingProperty = DependencyProperty.Register("IsDragging", typeof(bool), typeof(SliderEx), new PropertyMetadata(false, OnIsDraggingChanged));
            ForceDragProperty = DependencyProperty.Register("ForceDrag", typeof(bool), typeof(SliderEx), new PropertyMetadata(true));
            DragAngleProperty = DependencyProperty.Register("DragAngle", typeof(Int32), typeof(SliderEx), new PropertyMetadata(20));
            PanningDecelerationProperty = DependencyProperty.Register("PanningDeceleration", typeof(double), typeof(SliderEx), new PropertyMetadata(0.003));
            AnimationTimeProperty = DependencyProperty.Register("AnimationTime", typeof(double), typeof(SliderEx), new PropertyMetadata(0.3));
            MaxVelocityProperty = DependencyProperty.Register("MaxVelocity", typeof(double), typeof(SliderEx), new PropertyMetadata(3.5));
            SliderSizeProperty = DependencyProperty.RegisterAttached("SliderSize", typeof(double), typeof(SliderEx), new PropertyMetadata(15.0));
            SliderColorProperty = DependencyProperty.RegisterAttached("SliderColor", typeof(Brush), typeof(SliderEx), new PropertyMetadata(Brushes.Black));
            AttachToParentManipulationsProperty = DependencyProperty.Register("AttachToParentManipulations", typeof(bool), typeof(SliderEx), new PropertyMetadata(true));
        }
        #endregion

        public SliderEx()
        {
            // Wiring is deferred to Loaded because the parent chain searched there does not exist
            // until the control is in the tree.
            this.Loaded += new RoutedEventHandler(Control_Load);
            this.Unloaded += new RoutedEventHandler(Control_Unload);
        }

        #region Event Handlers

        protected void Control_Unload(object sender, RoutedEventArgs e)
        {
            // Runs the stored detach delegate once and clears it, so a later Load starts from a
            // clean state.
            if (detachActions != null)
            {
                this.detachActions();
                this.detachActions = null;
            }
        }

        protected void Control_Load(object sender, RoutedEventArgs e)
        {
            // Loaded can fire again without an Unload in between; detaching first keeps handlers
            // from being subscribed twice.
            if (detachActions != null)
            {
                this.detachActions();
            }
            this.detachActions = null;

            // With AttachToParentManipulations off, the search is skipped and the slider always
            // handles its own manipulations.
            this.parentManipulatorElement = AttachToParentManipulations ?
                                ControlExtensions.FindRecursiveParent<FrameworkElement>(this, el => ((el as FrameworkElement).IsManipulationEnabled)) : null;
            this.thumb = null;
            if (this.parentManipulatorElement != null)
            {
                // The container is looked up from the manipulating parent, because visibility is
                // later measured against the panel that holds that parent.
                manipulatorContainer = ControlExtensions.FindRecursiveParent<Panel>(parentManipulatorElement);
                // Turned off so the slider does not start its own manipulation and take the touch
                // away from the parent's gesture.
                this.IsManipulationEnabled = false;

                EventHandler<ManipulationStartingEventArgs> startingManipulation = null;
                EventHandler<ManipulationDeltaEventArgs> deltaManipulation = null;
                EventHandler<ManipulationInertiaStartingEventArgs> inertiaStartingManipulation = null;
                EventHandler<ManipulationCompletedEventArgs> completeManipulation = null;

                startingManipulation = new EventHandler<ManipulationStartingEventArgs>(OnManipulationStarting);
                parentManipulatorElement.InsertRouteEventHandler("ManipulationStarting", startingManipulation);

                deltaManipulation = new EventHandler<ManipulationDeltaEventArgs>(OnManipulationDelta);
                parentManipulatorElement.InsertRouteEventHandler("ManipulationDelta", deltaManipulation);

                inertiaStartingManipulation = new EventHandler<ManipulationInertiaStartingEventArgs>(OnManipulationInertiaStarting);
                parentManipulatorElement.InsertRouteEventHandler("ManipulationInertiaStarting", inertiaStartingManipulation);

                completeManipulation = new EventHandler<ManipulationCompletedEventArgs>(OnManipulationComplete);
                parentManipulatorElement.InsertRouteEventHandler("ManipulationCompleted", completeManipulation);
                
                // Captures the four delegate instances so the same ones can be removed later.
                detachActions = () =>
                {
                    parentManipulatorElement.ManipulationStarting -= startingManipulation;
                    parentManipulatorElement.ManipulationDelta -= deltaManipulation;
                    parentManipulatorElement.ManipulationInertiaStarting -= inertiaStartingManipulation;
                    parentManipulatorElement.ManipulationCompleted -= completeManipulation;
                };
            }
            else
            {
                // Self mode: the slider's own panel becomes the manipulation container, and
                // manipulation is enabled on the slider itself.
                manipulatorContainer = ControlExtensions.FindRecursiveParent<Panel>(this);
                this.IsManipulationEnabled = true;
                this.ManipulationStarting += new EventHandler<ManipulationStartingEventArgs>(OnManipulationStarting);
                this.ManipulationDelta += new EventHandler<ManipulationDeltaEventArgs>(OnManipulationDelta);
                this.ManipulationInertiaStarting += new EventHandler<ManipulationInertiaStartingEventArgs>(OnManipulationInertiaStarting);
                this.ManipulationCompleted += new EventHandler<ManipulationCompletedEventArgs>(OnManipulationComplete);

                // Also turns manipulation back off, returning the slider to its state before Load.
                detachActions = () =>
                {
                    this.ManipulationStarting -= OnManipulationStarting;
                    this.ManipulationDelta -= OnManipulationDelta;
                    this.ManipulationInertiaStarting -= OnManipulationInertiaStarting;
                    this.ManipulationCompleted -= OnManipulationComplete;
                    this.IsManipulationEnabled = false;
                };
            }            
        }

        #region Manipulation Handlers

        private void OnManipulationStarting(object sender, ManipulationStartingEventArgs e)
        {
            // In self mode, only translation is requested and a single finger may start the
            // manipulation; in parent mode, the parent's settings are left untouched.
            if (parentManipulatorElement == null)
            {
                e.Mode = ManipulationModes.Translate;
                e.IsSingleTouchEnabled = true;                
            }

            maxMovement = new Size(0, 0);
            movement = new Point(0, 0);

            InputSliderInfo inputInfo = new InputSliderInfo();
            inputInfo.Value = this.Value;
            // GetInputPosition runs before GetDensity on purpose: it caches the Thumb, so the
            // density can subtract the thumb length from the track length.
            inputInfo.InputPosition = GetInputPosition(e);
            inputInfo.Density = GetDensity();
            // Only meaningful in parent mode; in self mode this is always 1.
            inputInfo.VisibleArea = GetVisiblePercentageArea();
            this.info = inputInfo;

            if (parentManipulatorElement == null)
            {
                // Translations are reported relative to the panel, and marking the event handled
                // keeps it from bubbling to other handlers.
                e.ManipulationContainer = manipulatorContainer;
                e.Handled = true;
            }

            // Each gesture starts undecided; a later delta sets IsDragging once the movement
            // qualifies.
            IsDragging = false;
            if (this.Focusable)
            {
                this.Focus();
            }
        }

        private void OnManipulationDelta(object sender, ManipulationDeltaEventArgs e)
        {
            // The touch began outside the slider or was already abandoned; in parent mode the
            // event is left unhandled so the parent can pan.
            if (info == null || info.InputPosition == SliderInputPosition.None)
            {
                if (parentManipulatorElement == null)
                {
                    e.Handled = true;
                }
                return;
            }

            if (ForceDrag)
            {
                IsDragging = true;
            }
            else
            {
                // Without ForceDrag, a second finger in parent mode hands the gesture to the
                // parent (for example a pinch). A single finger on the thumb starts a drag. A
                // touch on the track is abandoned when less than 55% of the slider is visible
                // inside the container.
                int manipulatorsCount = e.Manipulators.Count();
                if (manipulatorsCount > 1 && parentManipulatorElement != null)
                {
                    IsDragging = false;
                    info.InputPosition = SliderInputPosition.None;
                }
                else if (!IsDragging && manipulatorsCount == 1)
                {
                    if (info.InputPosition == SliderInputPosition.Thumb)
                    {
                        IsDragging = true;
                    }
                    else if (info.VisibleArea < 0.55)
                    {
                        info.InputPosition = SliderInputPosition.None;
                        IsDragging = false;
                    }
                }
            }

            if (info.InputPosition == SliderInputPosition.None)
            {
                if (parentManipulatorElement == null)
                {
                    e.Handled = true;
                }
                return;
            }

            // In parent mode the parent's RenderTransform supplies rotation and scale; in self
            // mode an identity transform is used, so the vector and density are unchanged.
            Transformation2D parentTransformationZoom = null;
            if (this.parentManipulatorElement != null)
            {
                parentTransformationZoom = this.parentManipulatorElement.RenderTransform.Decompose2D();                
            }
            else
            {
                var parentTransformData = new Transformation2D();
                parentTransformData.Rotation = 0;
                parentTransformData.ScaleX = 1;
                parentTransformData.ScaleY = 1;
                parentTransformData.X = 0;
                parentTransformData.Y = 0;
                parentTransformationZoom = parentTransformData;
            }

            var dragVectorAux = e.CumulativeManipulation.Translation;
            // Rotating by the parent's rotation turns the screen-space translation into the
            // slider's own axes, so a drag along a rotated slider still reads as horizontal.
            var dragVector = dragVectorAux.RotateVector(parentTransformationZoom.Rotation);

            maxMovement.Width = Math.Max(Math.Abs(dragVector.X), maxMovement.Width);
            maxMovement.Height = Math.Max(Math.Abs(dragVector.Y), maxMovement.Height);

            if (Orientation == Orientation.Horizontal)
            {
                // A drag starts only if the gesture has never strayed 20 or more pixels off-axis
                // and points along the slider. Moves shorter than 5 pixels are marked handled
                // without starting, so the parent does not take the touch while the direction is
                // unclear.
                if (!IsDragging && maxMovement.Height < 20 && dragVector.IsHorizontal(DragAngle))
                {
                    if (dragVector.Length >= 5)
                    {
                        IsDragging = true;
                    }
                    else
                    {
                        e.Handled = true;
                    }
                }

                if (IsDragging)
                {
                    // Value per pixel, divided by the parent scale because a zoomed-in slider
                    // covers more screen pixels. A touch that began on the track gets 0, so it
                    // never moves the value. Example: range 0–100, width 220, thumb 20 gives
                    // density 0.5; at ScaleX 2 this becomes 0.25.
                    double densityArea = info.InputPosition == SliderInputPosition.Slider ? 0 : info.Density * 1 / parentTransformationZoom.ScaleX;
                    // Computed from the start value plus the cumulative translation, not summed
                    // per delta, so rounding does not build up. Example: start 30, density 0.5,
                    // dragVector.X 40 gives 50.0, which is then clamped to Minimum..Maximum.
                    double dragValue = Math.Round(info.Value + densityArea * dragVector.X, 1);
                    var normValue = Math.Max(this.Minimum, Math.Min(dragValue, this.Maximum));

                    // During inertia, reaching either end stops the manipulation rather than
                    // letting it run against the limit.
                    if (e.IsInertial && (normValue <= this.Minimum || normValue >= this.Maximum))
                    {
                        e.Complete();
                    }

                    // An AnimationTime of 0 sets the value directly; otherwise each delta eases
                    // toward the new target over AnimationTime.
                    if (AnimationTime != 0)
                    {
                        ArtefactAnimator.AddEase(this, Slider.ValueProperty, normValue, AnimationTime, AnimationTransitions.SineEaseOut);
                    }
                    else
                    {
                        this.SetValue(Slider.ValueProperty, normValue);
                    }
                    e.Handled = true;
                }
            }

            if (Orientation == Orientation.Vertical)
            {
                if (!IsDragging && maxMovement.Width < 20 && dragVector.IsVertical(DragAngle))
                {
                    if (dragVector.Length >= 5)
                    {
                        IsDragging = true;
                    }
                    else
                    {
                        e.Handled = true;
                    }
                }

                if (IsDragging)
                {
                    // Same mapping as the horizontal case but using the vertical scale and track
                    // length.
                    double densityDelta = info.InputPosition == SliderInputPosition.Slider ? 0 : info.Density * 1 / parentTransformationZoom.ScaleY;
                    // Subtracted because screen Y grows downward: dragging up (negative Y) raises
                    // the value. Example: start 50, density 0.5, Y −20 gives 60.
                    double mov = (info.Value - (densityDelta * dragVector.Y));
                    var newValue = Math.Round(mov, 1);
                    var normNewValue = Math.Max(this.Minimum, Math.Min(newValue, this.Maximum));

                    if (e.IsInertial && (normNewValue <= this.Minimum || normNewValue >= this.Maximum))
                    {
                        e.Complete();
                    }

                    if (AnimationTime != 0)
                    {
                        ArtefactAnimator.AddEase(this, Slider.ValueProperty, normNewValue, AnimationTime, AnimationTransitions.SineEaseOut);
                    }
                    else
                    {
                        this.SetValue(Slider.ValueProperty, normNewValue);
                    }
                    e.Handled = true;
                }
            }

            // In self mode every delta is consumed; in parent mode only drag deltas are handled,
            // and the rest reach the parent.
            if (parentManipulatorElement == null)
            {
                e.Handled = true;
            }
        }

        private void OnManipulationInertiaStarting(object sender, ManipulationInertiaStartingEventArgs e)
        {
            // Only an active drag gets its speed capped and its deceleration set; otherwise
            // inertia is left to the parent, or consumed in self mode.
            if (IsDragging && MaxVelocity > 0)
            {
                // The launch velocity is passed through LimitVector with MaxVelocity so a fast
                // flick cannot push the value far past the finger's end point.
                e.TranslationBehavior.InitialVelocity = e.InitialVelocities.LinearVelocity.LimitVector(MaxVelocity);
                e.Handled = true;
                (e.TranslationBehavior as InertiaTranslationBehavior).DesiredDeceleration = PanningDeceleration;
            }
            else
            {
                if (parentManipulatorElement == null)
                {
                    e.Handled = true;
                }
            }
        }

        private void OnManipulationComplete(object sender, ManipulationCompletedEventArgs e)
        {
            // Marks the gesture finished; without a drag, nothing is raised and the parent still
            // gets the event in parent mode.
            if (IsDragging)
            {
                IsDragging = false;
                if (parentManipulatorElement == null)
                {
                    e.Handled = true;
                }
                e.Handled = true;
            }
            else
            {
                if (parentManipulatorElement == null)
                {
                    e.Handled = true;
                }
                return;
            }
            // Reached only after a real drag, so listeners see one notification per drag,
            // including any inertia that followed.
            if(this.DragCompleted != null)
            {
                DragCompleted(this, EventArgs.Empty);
            }
        }

        #endregion

        #endregion

        #region Private Methods

        /// <summary>
        /// Classifies where the gesture began: Thumb, elsewhere on the slider (Slider), or off it
        /// (None).
        /// </summary>
        private SliderInputPosition GetInputPosition(InputEventArgs e)
        {

            if (e.IsOverElement(this))
            {
                if (this.thumb == null)
                {
                    // The Thumb is found lazily from the template and cached; Control_Load resets
                    // the cache to null.
                    this.thumb = this.FindRecursiveChild<Thumb>();
                }

                if(this.thumb != null && e.IsOverElement(thumb))
                {
                    return SliderInputPosition.Thumb;
                }
                else
                {
                    return SliderInputPosition.Slider;
                }
            }
            return SliderInputPosition.None;
        }

        /// <summary>
        /// Fraction of the slider's area that lies inside the container once the parent's
        /// RenderTransform is applied; 1 in self mode or when there is no container.
        /// </summary>
        private double GetVisiblePercentageArea()
        {
            if (parentManipulatorElement != null)
            {
                if (this.manipulatorContainer != null)
                {
                    var containerSize = new Size(this.manipulatorContainer.ActualWidth, this.manipulatorContainer.ActualHeight);

                    // A container not yet laid out gives no usable area, so the slider counts as
                    // fully visible.
                    if (containerSize.IsEmpty || containerSize.Width <= 0 || containerSize.Height <= 0)
                    {
                        return 1d;
                    }

                    var container = new RectangleGeometry(new Rect(0, 0, containerSize.Width, containerSize.Height));
                    // The slider's bounds relative to the parent are moved by the parent's render
                    // transform, so panning or zooming the parent changes the result.
                    var element = new RectangleGeometry(this.GetBounds(parentManipulatorElement), 0, 0, new MatrixTransform(parentManipulatorElement.RenderTransform.Value));
                    var g = new CombinedGeometry(GeometryCombineMode.Intersect, container, element);
                    // Intersection area over total area. Example: a slider panned half out of view
                    // gives 0.5, below the 0.55 limit, so track touches are ignored.
                    return g.GetArea() / element.GetArea();
                }
                else
                {
                    return 1f;
                } 
            }
            else
            {
                return 1f;
            }
        }

        /// <summary>
        /// Value units per pixel of travel along the slider's orientation.
        /// </summary>
        private double GetDensity()
        {
            if (this.thumb == null)
            {
                // Before the Thumb is found, the full control length is used. Afterwards the thumb
                // length is subtracted, because the thumb centre travels only that far. A zero
                // length gives an infinite or NaN density.
                return (this.Maximum - this.Minimum) / (this.Orientation == Orientation.Vertical ? this.ActualHeight : this.ActualWidth);
            }
            else
            {
                return (this.Maximum - this.Minimum) / (this.Orientation == Orientation.Vertical ? (this.ActualHeight - this.thumb.ActualHeight) : (this.ActualWidth - this.thumb.ActualWidth));
            }
        }

        #endregion
    }
}
