/*
 * A WPF ScrollBar subclass that adds three dependency properties. IsDragging is a bool, and each
 * change to it is passed on to the IsDraggingChanged event. ScrollBarSize (default 15) and
 * ScrollBarColor (default black) are attached properties, so they can also be set on other
 * elements. The static constructor registers all three properties, and each CLR wrapper simply
 * forwards to GetValue or SetValue. When IsDragging changes, WPF calls the static callback, which
 * hands the change to the instance method that raises the event.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls.Primitives;

namespace DravoVo
{
    public class ScrollBarEx : ScrollBar
    {
        /// <summary>
        /// Delegate list behind IsDraggingChanged. It is null while there are no subscribers and is
        /// written only through the event accessors.
        /// </summary>
        private DependencyPropertyChangedEventHandler isDraggingChanged;

        public static readonly DependencyProperty IsDraggingProperty;

        public static readonly DependencyProperty ScrollBarSizeProperty;

        public static readonly DependencyProperty ScrollBarColorProperty;

        public event DependencyPropertyChangedEventHandler IsDraggingChanged
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            add
            {
                // Adds a handler without a lock. The new combined list is published only if the
                // field still holds the list that was read. Otherwise CompareExchange returns the
                // newer list, and the loop retries from it, so two subscribers added at the same
                // time are both kept.
                DependencyPropertyChangedEventHandler value2 = this.isDraggingChanged;
                while (true)
                {
                    DependencyPropertyChangedEventHandler value3 = value2;
                    DependencyPropertyChangedEventHandler value4 = (DependencyPropertyChangedEventHandler)Delegate.Combine(value3, value);
                    value2 = Interlocked.CompareExchange(ref this.isDraggingChanged, value4, value3);
                    if ((object)value2 == value3)
                    {
                        break;
                    }
                }
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            remove
            {
                DependencyPropertyChangedEventHandler value3;
                // Uses the same retry loop as add, but builds the new list with Delegate.Remove.
                DependencyPropertyChangedEventHandler value2 = this.isDraggingChanged;
                while (true)
                {
                    value3 = value2;
                    DependencyPropertyChangedEventHandler value4 = (DependencyPropertyChangedEventHandler)Delegate.Remove(value3, value);
                    value2 = Interlocked.CompareExchange(ref this.isDraggingChanged, value4, value3);
                    if ((object)value2 == value3)
                    {
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// A set raises IsDraggingChanged only when the effective value actually changes. Assigning
        /// the current value again fires nothing.
        /// </summary>
        public bool IsDragging
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return (bool)GetValue(IsDraggingProperty);
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                this.SetValue(IsDraggingProperty, value);
            }
        }

        /// <summary>
        /// The metadata change callback registered in the static constructor. It casts the sender
        /// to ScrollBarEx and passes the change to the instance overload.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void OnIsDraggingChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((ScrollBarEx)d).OnIsDraggingChanged(e);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnIsDraggingChanged(DependencyPropertyChangedEventArgs e)
        {
            // Reads the field into a local first, so an unsubscribe after the null check cannot
            // leave a null delegate to invoke.
            DependencyPropertyChangedEventHandler dependencyPropertyChangedEventHandler = this.isDraggingChanged;
            if (dependencyPropertyChangedEventHandler != null)
            {
                dependencyPropertyChangedEventHandler(this, e);
            }
        }

        /// <summary>
        /// Instance wrapper for the attached ScrollBarSize value on this scroll bar.
        /// </summary>
        public double ScrollBarSize
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return (double)GetValue(ScrollBarSizeProperty);
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                this.SetValue(ScrollBarSizeProperty, value);
            }
        }

        /// <summary>
        /// Static setter for the attached property, so XAML can set ScrollBarSize on any
        /// DependencyObject.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SetScrollBarSize(DependencyObject element, double value)
        {
            element.SetValue(ScrollBarSizeProperty, value);
        }

        /// <summary>
        /// Reads the value from the element passed in, not from this instance.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public double GetScrollBarSize(DependencyObject element)
        {
            return (double)element.GetValue(ScrollBarSizeProperty);
        }

        public Brush ScrollBarColor
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return (Brush)GetValue(ScrollBarColorProperty);
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                this.SetValue(ScrollBarColorProperty, value);
            }
        }

        /// <summary>
        /// Static accessor pair for the attached ScrollBarColor property.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SetScrollBarColor(DependencyObject element, Brush value)
        {
            element.SetValue(ScrollBarColorProperty, value);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Brush GetScrollBarColor(DependencyObject element)
        {
            return (Brush)element.GetValue(ScrollBarColorProperty);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public ScrollBarEx()
        {
        }

        /// <summary>
        /// Runs before the type is first used, so the three property fields are set before any
        /// wrapper reads them. The defaults here (false, 15.0, Brushes.Black) apply wherever no
        /// local, style or inherited value is set.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static ScrollBarEx()
        {
            IsDraggingProperty = DependencyProperty.Register("IsDragging",
                typeof(bool),
                typeof(ScrollBarEx),
                new PropertyMetadata(false, OnIsDraggingChanged));
            ScrollBarSizeProperty = DependencyProperty.RegisterAttached("ScrollBarSize",
                typeof(double),
                typeof(ScrollBarEx),
                new PropertyMetadata(15.00));
            ScrollBarColorProperty = DependencyProperty.RegisterAttached("ScrollBarColor",
                typeof(Brush),
                typeof(ScrollBarEx),
                new PropertyMetadata(Brushes.Black));
        }
    }
}
