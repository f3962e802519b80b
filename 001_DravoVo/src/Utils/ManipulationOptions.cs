/*
 * Holds touch-manipulation settings as WPF dependency properties so they can be bound, styled or
 * set in XAML: animation time, zoom size limits, inertia velocities and decelerations, a bounding
 * container or rectangle, allowed modes and handled mode. Each registration passes the same static
 * callback, which forwards to the instance and raises the Changed event with the change arguments.
 * A listener subscribed to Changed learns of a change to any setting, including one coming from a
 * binding, without watching each property separately. No value is validated or applied in this
 * class.
 */
namespace DravoVo.Utils
{
    using System;
    using System.Windows;
    using System.Windows.Input;

    /// <summary>
    /// As a DependencyObject, an instance belongs to the thread that created it, and GetValue and
    /// SetValue check access against that thread.
    /// </summary>
    public class ManipulationOptions : DependencyObject
    {
        #region Dependency properties
        /// <summary>
        /// Each default must match the registered type exactly, hence the d suffix on double
        /// literals; an int literal here would make registration throw. The callback runs only when
        /// the effective value actually changes, so setting the same value again raises nothing.
        /// </summary>
        public static readonly DependencyProperty AnimationTimeProperty = DependencyProperty.Register("AnimationTime", typeof(Double), typeof(ManipulationOptions), new PropertyMetadata(0.3d, OnChanged));
        /// <summary>
        /// The default minimum zoom size is 200 by 200.
        /// </summary>
        public static readonly DependencyProperty MinZoomSizeProperty = DependencyProperty.Register("MinZoomSize", typeof(Size), typeof(ManipulationOptions), new PropertyMetadata(new Size(200, 200), OnChanged));
        /// <summary>
        /// Size.Empty has negative-infinity width and height, so this default is distinct from a
        /// zero size and shows up as IsEmpty rather than as a usable bound.
        /// </summary>
        public static readonly DependencyProperty MaxZoomSizeProperty = DependencyProperty.Register("MaxZoomSize", typeof(Size), typeof(ManipulationOptions), new PropertyMetadata(Size.Empty, OnChanged));
        /// <summary>
        /// By default, the linear velocity cap of 2.7 is nine times the angular cap of 0.3.
        /// </summary>
        public static readonly DependencyProperty MaxLinearVelocityProperty = DependencyProperty.Register("MaxLinearVelocity", typeof(Double), typeof(ManipulationOptions), new PropertyMetadata(2.7d, OnChanged));
        public static readonly DependencyProperty MaxAngularVelocityProperty = DependencyProperty.Register("MaxAngularVelocity", typeof(Double), typeof(ManipulationOptions), new PropertyMetadata(0.3d, OnChanged));
        /// <summary>
        /// The default linear deceleration of 0.003 is ten times the angular deceleration of
        /// 0.0003.
        /// </summary>
        public static readonly DependencyProperty LinearDecelerationProperty = DependencyProperty.Register("LinearDeceleration", typeof(Double), typeof(ManipulationOptions), new PropertyMetadata(0.003d, OnChanged));
        public static readonly DependencyProperty AngularDecelerationProperty = DependencyProperty.Register("AngularDeceleration", typeof(Double), typeof(ManipulationOptions), new PropertyMetadata(0.0003d, OnChanged));
        public static readonly DependencyProperty BoundingContainerProperty = DependencyProperty.Register("BoundingContainer", typeof(FrameworkElement), typeof(ManipulationOptions), new PropertyMetadata(null, OnChanged));
        /// <summary>
        /// The default of All covers translation on both axes, rotation and scaling.
        /// </summary>
        public static readonly DependencyProperty ManipulationModesProperty = DependencyProperty.Register("ManipulationModes", typeof(ManipulationModes), typeof(ManipulationOptions), new PropertyMetadata(ManipulationModes.All, OnChanged));
        public static readonly DependencyProperty SingleTouchRotationProperty = DependencyProperty.Register("SingleTouchRotation", typeof(Boolean), typeof(ManipulationOptions), new PropertyMetadata(true, OnChanged));
        /// <summary>
        /// No default is given, so this falls back to default(Rect): a zero-size rectangle at the
        /// origin, not Rect.Empty.
        /// </summary>
        public static readonly DependencyProperty BoundingRectProperty = DependencyProperty.Register("BoundingRect", typeof(Rect), typeof(ManipulationOptions), new PropertyMetadata(OnChanged));
        public static readonly DependencyProperty BoundingModeProperty = DependencyProperty.Register("BoundingMode", typeof(BoundingMode), typeof(ManipulationOptions), new PropertyMetadata(BoundingMode.FullyContains, OnChanged));
        /// <summary>
        /// With the defaults, dragging is limited to the bounds (true) while inertia is not (false,
        /// on the next property).
        /// </summary>
        public static readonly DependencyProperty LimitDragInBoundingProperty = DependencyProperty.Register("LimitDragInBounding", typeof(Boolean), typeof(ManipulationOptions), new PropertyMetadata(true, OnChanged));
        public static readonly DependencyProperty LimitInertiaInBoundingProperty = DependencyProperty.Register("LimitInertiaInBounding", typeof(Boolean), typeof(ManipulationOptions), new PropertyMetadata(false, OnChanged));
        public static readonly DependencyProperty ManipulationHandledModeProperty = DependencyProperty.Register("ManipulationHandledMode", typeof(ManipulationHandledMode), typeof(ManipulationOptions), new PropertyMetadata(ManipulationHandledMode.Always, OnChanged));
        #endregion

        #region Properties with dependency property
        /// <summary>
        /// XAML and bindings call SetValue directly and bypass these wrappers, so any reaction to a
        /// change belongs in the callback or a Changed handler, not in these accessors.
        /// </summary>
        public Double AnimationTime
        {
            get { return (Double)GetValue(AnimationTimeProperty); }
            set { SetValue(AnimationTimeProperty, value); }
        }

        public Size MinZoomSize
        {
            get { return (Size)GetValue(MinZoomSizeProperty); }
            set { SetValue(MinZoomSizeProperty, value); }
        }

        public Size MaxZoomSize
        {
            get { return (Size)GetValue(MaxZoomSizeProperty); }
            set { SetValue(MaxZoomSizeProperty, value); }
        }

        public Double MaxLinearVelocity
        {
            get { return (Double)GetValue(MaxLinearVelocityProperty); }
            set { SetValue(MaxLinearVelocityProperty, value); }
        }

        public Double MaxAngularVelocity
        {
            get { return (Double)GetValue(MaxAngularVelocityProperty); }
            set { SetValue(MaxAngularVelocityProperty, value); }
        }

        public Double LinearDeceleration
        {
            get { return (Double)GetValue(LinearDecelerationProperty); }
            set { SetValue(LinearDecelerationProperty, value); }
        }

        public Double AngularDeceleration
        {
            get { return (Double)GetValue(AngularDecelerationProperty); }
            set { SetValue(AngularDecelerationProperty, value); }
        }

        public FrameworkElement BoundingContainer
        {
            get { return (FrameworkElement)GetValue(BoundingContainerProperty); }
            set { SetValue(BoundingContainerProperty, value); }
        }

        public ManipulationModes ManipulationModes
        {
            get { return (ManipulationModes)GetValue(ManipulationModesProperty); }
            set { SetValue(ManipulationModesProperty, value); }
        }

        public Boolean SingleTouchRotation
        {
            get { return (Boolean)GetValue(SingleTouchRotationProperty); }
            set { SetValue(SingleTouchRotationProperty, value); }
        }

        public Rect BoundingRect
        {
            get { return (Rect)GetValue(BoundingRectProperty); }
            set { SetValue(BoundingRectProperty, value); }
        }

        public BoundingMode BoundingMode
        {
            get { return (BoundingMode)GetValue(BoundingModeProperty); }
            set { SetValue(BoundingModeProperty, value); }
        }

        public Boolean LimitDragInBounding
        {
            get { return (Boolean)GetValue(LimitDragInBoundingProperty); }
            set { SetValue(LimitDragInBoundingProperty, value); }
        }

        public Boolean LimitInertiaInBounding
        {
            get { return (Boolean)GetValue(LimitInertiaInBoundingProperty); }
            set { SetValue(LimitInertiaInBoundingProperty, value); }
        }

        public ManipulationHandledMode ManipulationHandledMode
        {
            get { return (ManipulationHandledMode)GetValue(ManipulationHandledModeProperty); }
            set { SetValue(ManipulationHandledModeProperty, value); }
        }
        #endregion

        /// <summary>
        /// Casts the sender back to this type and forwards the arguments, which carry the property
        /// together with its old and new values.
        /// </summary>
        static void OnChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            if (obj is ManipulationOptions)
                (obj as ManipulationOptions).OnChanged(e);
        }

        /// <summary>
        /// When no handler is attached, the change is dropped without effect.
        /// </summary>
        void OnChanged(DependencyPropertyChangedEventArgs e)
		{
			if (Changed != null)
				Changed(this, e);
		}

		/// <summary>
		/// Handlers receive the original DependencyPropertyChangedEventArgs, so they can test
		/// e.Property against the static fields above to react to one setting only.
		/// </summary>
		public event DependencyPropertyChangedEventHandler Changed;
    }
}
