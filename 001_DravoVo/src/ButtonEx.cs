/*
 * A WPF button whose clicks come from tap gestures and that can run its command after a delay
 * instead of at once. When the button loads, it registers a tap handler and swallows preview mouse
 * presses, so taps call RaiseClick and then OnClick. With a command and a nonzero CommandDelay,
 * OnClick raises Click immediately and waits out the delay. During the wait it can disable hit
 * testing on the owning window, then executes the command, optionally refreshing the Command and
 * CommandParameter bindings first.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Data;
using DravoVo.Utils;

namespace DravoVo
{
    public class ButtonEx : Button
    {
        /// <summary>
        /// Registered without metadata, so the default is TimeSpan.Zero, which keeps the ordinary
        /// immediate click path.
        /// </summary>
        public static readonly DependencyProperty CommandDelayProperty =
            DependencyProperty.Register("CommandDelay", typeof(TimeSpan), typeof(ButtonEx));
        public TimeSpan CommandDelay
        {
            get => (TimeSpan)GetValue(CommandDelayProperty);
            set => SetValue(CommandDelayProperty, value);
        }

        /// <summary>
        /// Only read on the delayed path; it has no effect when CommandDelay is zero or Command is
        /// null.
        /// </summary>
        public static readonly DependencyProperty BlocksWindowProperty =
            DependencyProperty.Register("BlocksWindow", typeof(bool), typeof(ButtonEx));
        public bool BlocksWindow
        {
            get => (bool)GetValue(BlocksWindowProperty);
            set => SetValue(BlocksWindowProperty, value);
        }

        public static readonly DependencyProperty UpdateCommandBindingBeforeExecutingProperty =
            DependencyProperty.Register("UpdateCommandBindingBeforeExecuting", typeof(bool), typeof(ButtonEx));
        public bool UpdateCommandBindingBeforeExecuting
        {
            get => (bool)GetValue(UpdateCommandBindingBeforeExecutingProperty);
            set => SetValue(UpdateCommandBindingBeforeExecutingProperty, value);
        }

        public ButtonEx()
        {
            this.Loaded += Control_Load;
        }

        /// <summary>
        /// Loaded can fire more than once, so the tap handler is removed before being added to
        /// avoid running Tap twice per tap.
        /// </summary>
        protected void Control_Load(object s, EventArgs e)
        {
            //Enables tap gestures for this control
            Gesture.SetIsTapEnabled(this, true);
            Gesture.RemoveTapHandler(this, Tap);
            Gesture.AddTapHandler(this, Tap);
            // Marking the preview press handled keeps the base button's mouse handling from
            // starting a click of its own, leaving Tap as the route for clicks.
            this.PreviewMouseDown += Control_PreviewMouseDown;
        }

        private void Tap(object sender, RoutedEventArgs e)
        {
            if (this.Focusable)
            {
                this.Focus();
            }
            RaiseClick();
            e.Handled = true;
        }

        protected void Control_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
        }

        public void RaiseClick()
        {
            OnClick();
        }

        /// <summary>
        /// Example: with a bound command and CommandDelay of 300 ms, Click is raised now, the
        /// command runs about 300 ms later, and the window ignores input in between if BlocksWindow
        /// is set.
        /// </summary>
        protected override async void OnClick()
        {
            ICommandSource commandSource = this;
            if (commandSource.Command == null || CommandDelay == TimeSpan.Zero)
            {
                if (UpdateCommandBindingBeforeExecuting) UpdateCommandBinding();
                base.OnClick();
                return;
            }
            this.RaiseEvent(new RoutedEventArgs(ClickEvent, this));
            Window windowBlocker = null;
            try
            {
                if (BlocksWindow)
                {
                    windowBlocker = Window.GetWindow(this);
                    if (windowBlocker != null) windowBlocker.IsHitTestVisible = false;
                }
                // Any exception from the delay or the command is swallowed by the empty catch, and
                // finally still restores the window's hit testing.
                await Task.Delay(CommandDelay);
                CriticalExecuteCommandSource(commandSource);
            }
            catch { }
            finally
            {
                if (windowBlocker != null) windowBlocker.IsHitTestVisible = true;
            }
        }

        private void CriticalExecuteCommandSource(ICommandSource commandSource)
        {
            // Command is read again after the delay, so a command that changed or became null
            // meanwhile is honored.
            ICommand command = commandSource.Command;
            if (command == null) return;
            if (UpdateCommandBindingBeforeExecuting) UpdateCommandBinding();
            object commandParameter = commandSource.CommandParameter;
            IInputElement commandTarget = commandSource.CommandTarget;
            RoutedCommand routedCommand = command as RoutedCommand;
            if (routedCommand != null)
            {
                // A routed command with no explicit target is routed from this button.
                if (commandTarget == null) commandTarget = commandSource as IInputElement;
                if (routedCommand.CanExecute(commandParameter, commandTarget))
                {
                    routedCommand.Execute(commandParameter, commandTarget);
                }
            }
            else if (command.CanExecute(commandParameter))
            {
                command.Execute(commandParameter);
            }
        }

        /// <summary>
        /// UpdateTarget pulls the current source value into the button's property. A single binding
        /// is preferred, a multi-binding is the fallback, and an unbound property is left as is.
        /// </summary>
        private void UpdateCommandBinding()
        {
            MultiBindingExpression multiBindingExpression;
            BindingExpression bindingExpression = BindingOperations.GetBindingExpression(this, Button.CommandProperty);
            if (bindingExpression != null) bindingExpression.UpdateTarget();
            else
            {
                multiBindingExpression = BindingOperations.GetMultiBindingExpression(this, Button.CommandProperty);
                if (multiBindingExpression != null) multiBindingExpression.UpdateTarget();
            }
            bindingExpression = BindingOperations.GetBindingExpression(this, Button.CommandParameterProperty);
            if (bindingExpression != null) bindingExpression.UpdateTarget();
            else
            {
                multiBindingExpression = BindingOperations.GetMultiBindingExpression(this, Button.CommandParameterProperty);
                if (multiBindingExpression != null) multiBindingExpression.UpdateTarget();
            }
        }
    }
}
