/*
 * A WPF control whose look comes entirely from a default style keyed to its own type, exposing
 * four dependency properties. Changes to Value and SelectedIndex go from static property-changed
 * callbacks to instance methods, which raise plain .NET events carrying no old or new value.
 * MakeValueVisible looks for a ListBox inside the control and scrolls the current Value into view.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using DravoVo.Utils;

namespace DravoVo
{
    public class BrushSelector : Control
    {
        public static readonly DependencyProperty ForceDragProperty = DependencyProperty.Register("ForceDrag", typeof(bool), typeof(BrushSelector), new PropertyMetadata(false));

        public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register(
            "ItemsSource", typeof(object), typeof(BrushSelector), new PropertyMetadata(null));

        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register("Value", typeof(object), typeof(BrushSelector), new PropertyMetadata(null, OnValueChanged));

        /// <summary>
        /// -1 is the starting index, before any selection has been made.
        /// </summary>
        public static readonly DependencyProperty SelectedIndexProperty =
            DependencyProperty.Register("SelectedIndex", typeof(int), typeof(BrushSelector), new PropertyMetadata(-1, OnSelectedIndexChanged));

        static BrushSelector()
        {
            // Without this override the control would pick up Control's style and show no
            // template, so a style targeting BrushSelector must exist in the theme resources.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(BrushSelector), new FrameworkPropertyMetadata(typeof(BrushSelector)));
        }

        public event EventHandler ValueChanged;
        public event EventHandler SelectedIndexChanged;

        public bool ForceDrag
        {
            get => (bool)GetValue(ForceDragProperty);
            set => SetValue(ForceDragProperty, value);
        }

        public object ItemsSource
        {
            get => GetValue(ItemsSourceProperty);
            set => SetValue(ItemsSourceProperty, value);
        }

        public object Value
        {
            get => GetValue(ValueProperty);
            set => SetValue(ValueProperty, value);
        }

        /// <summary>
        /// The cast holds because the property is registered with BrushSelector as its owner.
        /// </summary>
        private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((BrushSelector)d).OnValueChanged(e);
        }

        private void OnValueChanged(DependencyPropertyChangedEventArgs e)
        {
            // WPF calls the callback only when the effective value changes, so setting an equal
            // value raises no event; handlers read Value themselves.
            ValueChanged?.Invoke(this, EventArgs.Empty);
        }

        public int SelectedIndex
        {
            get => (int)GetValue(SelectedIndexProperty);
            set => SetValue(SelectedIndexProperty, value);
        }

        private static void OnSelectedIndexChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((BrushSelector)d).OnSelectedIndexChanged(e);
        }

        private void OnSelectedIndexChanged(DependencyPropertyChangedEventArgs e)
        {
            SelectedIndexChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// sample command to make the selected value visible, if the container is a listbox
        /// </summary>
        public void MakeValueVisible()
        {
            if (Value == null)
            {
                return;
            }

            // When no ListBox is found, for instance before a template supplies one, the method
            // does nothing.
            var lb = this.FindRecursiveChild<ListBox>(null, 1000, false);

            if (lb == null)
            {
                return;
            }

            // ScrollIntoView takes the item itself, so Value must be an object from the list's
            // items, not an index.
            lb.ScrollIntoView(Value);
        }
    }
}
