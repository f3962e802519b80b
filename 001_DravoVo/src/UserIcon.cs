/*
 * Shows a user avatar: a templated control that displays up to the first two letters of UserName
 * in upper case over a background colour taken from the name. The same refresh runs on load, on
 * template application and on every UserName change. It acts only once the control is loaded and
 * the template supplies a PART_Name text block.
 */
using System;
using System.Linq;

namespace DravoVo {
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;
    using Microsoft.Win32;

    public class UserIcon : Control {
        public static readonly DependencyProperty UserNameProperty = DependencyProperty.Register("UserName", typeof(string), typeof(UserIcon), new PropertyMetadata( null, OnUserNameChanged ));

        /// <summary>
        /// Changes can arrive before load or before the template exists; the refresh returns early
        /// in those cases.
        /// </summary>
        private static void OnUserNameChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            ((UserIcon)d).Control_Load(d, EventArgs.Empty);
        }

        public string UserName {
            get => (string)GetValue(UserNameProperty);
            set => SetValue(UserNameProperty, value);
        }

        private TextBlock nameTextBlock;

        static UserIcon() {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(UserIcon), new FrameworkPropertyMetadata(typeof(UserIcon)));
        }

        public UserIcon() {
            this.Loaded += Control_Load;
        }

        public override void OnApplyTemplate() {
            base.OnApplyTemplate();
            this.nameTextBlock = this.GetTemplateChild("PART_Name") as TextBlock;

            this.Control_Load(this, EventArgs.Empty);
        }

        private void Control_Load(object s, EventArgs e) {
            if ( !this.IsLoaded ) return;

            if (this.nameTextBlock != null && !String.IsNullOrWhiteSpace(this.UserName)) {
                // Takes at most two characters, so "al" shows "AL" and "x" shows "X".
                this.nameTextBlock.Text = this.UserName.Substring(0, Math.Min(2, UserName.Length)).ToUpper();

                Brush brush;
                // Seeding with the name's hash gives the same name the same colour within a
                // process.
                Random random = new Random(UserName.GetHashCode());
                // Each channel falls in 120–254, since Next excludes its upper bound, which keeps
                // colours light.
                brush = new SolidColorBrush(Color.FromRgb((byte)random.Next(120, 255), (byte)random.Next(120, 255), (byte)random.Next(120, 255)));

                this.Background = brush;
            }
        }
    }
}
