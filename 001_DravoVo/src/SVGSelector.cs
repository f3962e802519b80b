namespace DravoVo
{
    using System;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Ink;
    using DravoVo.Utils;

    /// <summary>SVG icon selector.</summary>
    public class SVGSelector : Control
    {
        //---------------------------------------------
        // Public Constants & Read-Only Fields
        //---------------------------------------------
        /// <summary><see cref="SVGSelector.ItemsSource"/> dependency property.</summary>
        public static readonly DependencyProperty ItemsSourceProperty;

        /// <summary><see cref="SVGSelector.Value"/> dependency property.</summary>
        public static readonly DependencyProperty ValueProperty;

        /// <summary><see cref="SVGSelector.SelectedIndex"/> dependency property.</summary>
        public static readonly DependencyProperty SelectedIndexProperty;

        /// <summary><see cref="SVGSelector.IsBusy"/> dependency property key.</summary>
        public static readonly DependencyPropertyKey IsBusyPropertyKey;

        /// <summary><see cref="SVGSelector.IsBusy"/> dependency property.</summary>
        public static readonly DependencyProperty IsBusyProperty;

        /// <summary><see cref="SVGSelector.ServiceAvailable"/> dependency property key.</summary>
        public static readonly DependencyPropertyKey ServiceAvailablePropertyKey;

        /// <summary><see cref="SVGSelector.ServiceAvailable"/> dependency property.</summary>
        public static readonly DependencyProperty ServiceAvailableProperty;

        //---------------------------------------------
        // Constructors
        //---------------------------------------------

        /// <summary>Initializes the static members of the <see cref="SVGSelector"/> class.</summary>
        static SVGSelector()
        {
            ItemsSourceProperty = DependencyProperty.Register(
                nameof(SVGSelector.ItemsSource),
                typeof(object),
                typeof(SVGSelector),
                new PropertyMetadata(default(object)));

            ValueProperty = DependencyProperty.Register(
                nameof(SVGSelector.Value),
                typeof(object),
                typeof(SVGSelector),
                new PropertyMetadata(default(object)));

            // The default of minus one means nothing is selected until a suggestion is picked.
            SelectedIndexProperty = DependencyProperty.Register(
                nameof(SVGSelector.SelectedIndex),
                typeof(int),
                typeof(SVGSelector),
                new PropertyMetadata(-1));

            // IsBusy and ServiceAvailable are registered read-only, so only this class can set
            // them through their keys, while bindings can still read them.
            IsBusyPropertyKey = DependencyProperty.RegisterReadOnly(
                nameof(SVGSelector.IsBusy),
                typeof(bool),
                typeof(SVGSelector),
                new PropertyMetadata(false));
            IsBusyProperty = IsBusyPropertyKey.DependencyProperty;

            ServiceAvailablePropertyKey = DependencyProperty.RegisterReadOnly(
                nameof(SVGSelector.ServiceAvailable),
                typeof(bool),
                typeof(SVGSelector),
                new PropertyMetadata(false));
            ServiceAvailableProperty = ServiceAvailablePropertyKey.DependencyProperty;

            // Overriding the default style key makes WPF look up a theme style keyed to this type.
            // Without it the control would use Control's style and render nothing of its own.
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(
                typeof(SVGSelector),
                new FrameworkPropertyMetadata(typeof(SVGSelector)));
        }

        //---------------------------------------------
        // Public Properties
        //---------------------------------------------
        /// <summary>Gets the items source.</summary>
        /// <value>The items source.</value>
        public object ItemsSource
        {
            get => (object)GetValue(SVGSelector.ItemsSourceProperty);

            private set => SetValue(SVGSelector.ItemsSourceProperty, value);
        }

        /// <summary>Gets the value.</summary>
        /// <value>The value.</value>
        public object Value
        {
            get
            {
                return (object)GetValue(SVGSelector.ValueProperty);
            }

            set
            {
                SetValue(SVGSelector.ValueProperty, value);
            }
        }

        /// <summary>Gets the index of the selected.</summary>
        /// <value>The index of the selected.</value>
        public int SelectedIndex
        {
            get => (int)GetValue(SVGSelector.SelectedIndexProperty);

            set => SetValue(SVGSelector.SelectedIndexProperty, value);
        }

        /// <summary>Gets a value indicating whether this instance is busy.</summary>
        /// <value>
        /// <c>true</c> if this instance is busy; otherwise, <c>false</c>.</value>
        public bool IsBusy
        {
            get => (bool)GetValue(SVGSelector.IsBusyProperty);

            private set => SetValue(SVGSelector.IsBusyPropertyKey, value);
        }

        /// <summary>Gets a value indicating whether this instance is service available.</summary>
        /// <value>
        /// <c>true</c> if this instance is service available; otherwise, <c>false</c>.</value>
        public bool ServiceAvailable
        {
            get => (bool)GetValue(SVGSelector.ServiceAvailableProperty);

            private set => SetValue(SVGSelector.ServiceAvailablePropertyKey, value);
        }

        //---------------------------------------------
        // Public Methods
        //---------------------------------------------

        /// <summary>Finds the SVG asynchronous.</summary>
        /// <param name="size">The size.</param>
        /// <param name="strokes">The strokes.</param>
        /// <returns></returns>
        public async Task<bool> FindSVGAsync(Size size, StrokeCollection strokes)
        {
            // False is the result for an unreachable service or any exception. True is returned
            // only after new suggestions are shown.
            var result = false;

            // Every outcome leaves IsBusy false, because the finally block clears it even after an
            // early return or a thrown exception. Without that block a failed request would leave
            // the control showing busy.
            try
            {
                // Check if the service is available.
                this.ServiceAvailable = NetworkUtils.TryCheckInternetAvailability("https://autodraw.com", false);

                // Check if the service is available before starting.
                if (this.ServiceAvailable == false)
                {
                    // ItemsSource and SelectedIndex are untouched on this path, so earlier
                    // suggestions stay visible while ServiceAvailable reads false.
                    return false;
                }

                // Busy is raised only after the availability check passes, so a check that fails
                // never shows the busy state.
                this.IsBusy = true;
                var service = new AutoDrawService();
                // The config takes height before width, the reverse of the order of Size's own
                // members. Swapping them would send a transposed canvas.
                var icons = await service.AutoDrawAsync(new AutoDrawApiConfig(size.Height, size.Width, strokes));

                // ItemsSource has a private setter, so this method is the only shown code that
                // fills the suggestions.
                this.ItemsSource = icons;
                // Minus one means no selection, matching the registered default. It is reset
                // because an index into the old suggestions could point at an unrelated icon in
                // the new list.
                this.SelectedIndex = -1;
                result = true;
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed, so callers only see false. If no ILogger is
                // resolved, the null-conditional call skips logging rather than throwing.
                var logger = ServiceLocator.Default.Resolve<ILogger>();
                logger?.Error(ex);
            }
            finally
            {
                this.IsBusy = false;
            }

            return result;
        }
    }
}
