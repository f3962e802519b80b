/*
 * A checkbox that toggles through a tap gesture instead of a mouse press: once loaded it enables
 * tapping and registers Tap, blocks the mouse-down route, and Tap focuses the control and then
 * raises the click.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using DravoVo.Utils;

namespace DravoVo
{
    public class CheckBoxEx : CheckBox
    {
        public CheckBoxEx()
            : base()
        {
            Loaded += new RoutedEventHandler(Control_Load);
        }


        private void Control_Load(object sender, RoutedEventArgs e)
        {
            Gesture.SetIsTapEnabled(this, true);
            // Removing before adding keeps only one Tap registration when Loaded fires again.
            Gesture.RemoveTapHandler(this, Tap);
            Gesture.AddTapHandler(this, Tap);
            PreviewMouseDown += new MouseButtonEventHandler(Control_PreviewMouseDown);
        }

        private void Tap(object sender, RoutedEventArgs e)
        {
			if (this.Focusable)
			{
				this.Focus();
			}

			this.RaiseClick();

            e.Handled = true;
        }

        protected void Control_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Marking the press handled keeps the base checkbox from toggling on it, so toggling
            // comes only from Tap.
            e.Handled = true;
        }

        public void RaiseClick()
        {
            OnClick();
        }
    }
}
