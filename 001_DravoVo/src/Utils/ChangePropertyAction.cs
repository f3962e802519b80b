/*
 * Sets a named property on an object by reflection when an Interactivity trigger fires, optionally
 * after a delay. Invoke uses TargetObject, or the element the action is attached to when that is
 * null, and looks up PropertyName on its runtime type. It converts Value to the property's type
 * before any waiting. When Delay is positive, Invoke awaits Task.Delay, and if BlocksWindow is set
 * it turns off hit testing on the containing window meanwhile. The finally block turns hit testing
 * back on.
 */
using System;
using System.Windows;
using System.Windows.Interactivity;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Controls;


namespace DravoVo.Utils
{
    public class ChangePropertyAction : TriggerAction<FrameworkElement>
    {
        public static readonly DependencyProperty BlocksWindowProperty =
            DependencyProperty.Register("BlocksWindow", typeof(bool), typeof(ChangePropertyAction));
        public bool BlocksWindow
        {
            get { return (bool)GetValue(BlocksWindowProperty); }
            set { SetValue(BlocksWindowProperty, value); }
        }

        public static readonly DependencyProperty PropertyNameProperty =
            DependencyProperty.Register("PropertyName", typeof(string), typeof(ChangePropertyAction));
        public string PropertyName { get { return (string)GetValue(PropertyNameProperty); } set { SetValue(PropertyNameProperty, value); } }


        public static readonly DependencyProperty TargetObjectProperty =
            DependencyProperty.Register("TargetObject", typeof(object), typeof(ChangePropertyAction));
        public object TargetObject { get { return GetValue(TargetObjectProperty); } set { SetValue(TargetObjectProperty, value); } }

        public static readonly DependencyProperty DelayProperty =
            DependencyProperty.Register("Delay", typeof(TimeSpan), typeof(ChangePropertyAction));
        public TimeSpan Delay { get { return (TimeSpan)GetValue(DelayProperty); } set { SetValue(DelayProperty, value); } }

        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register("Value", typeof(object), typeof(ChangePropertyAction));
        public object Value { get { return GetValue(ValueProperty); } set { SetValue(ValueProperty, value); } }

        protected override async void Invoke(Object parameter)
        {
            Window wnd = null;
            try
            {
                var aimportantObject = TargetObject;
                if (aimportantObject == null)
                    aimportantObject = AssociatedObject;
                var target = aimportantObject as DependencyObject;

                Type targetType = aimportantObject.GetType();
                // GetProperty returns null for a name that does not exist, and the PropertyType
                // read on the next line then throws.
                PropertyInfo targetProperty = targetType.GetProperty(PropertyName);

                Type memberType = targetProperty.PropertyType;
                object convertedValue;
              
                // A null Value becomes the type's default, for example 0 for int, false for bool,
                // and null for reference types.
                if (Value == null)
                    convertedValue = memberType.IsValueType ? Activator.CreateInstance(memberType) : null;
                else if (memberType.IsInstanceOfType(Value))
                    convertedValue = Value;
                else
                {
                    string propertyValue = Value.ToString();
                    // Other values go through their string form. Enum.Parse is case-sensitive here
                    // because of the false argument; all other types go through
                    // Converter.ChangeType.
                    convertedValue = memberType.IsEnum ? Enum.Parse(memberType, propertyValue, false) : Converter.ChangeType(propertyValue, memberType, null);
                }

                // The conversion above runs before this wait, so a bad Value fails at once rather
                // than after the delay. A zero or negative Delay assigns the value straight away.
                if (Delay.TotalMilliseconds > 0)
                {
                    if (BlocksWindow)
                    {
                        // Window.GetWindow needs a DependencyObject, so a plain CLR target skips
                        // the blocking.
                        wnd = target != null ? Window.GetWindow(target) : null;

                        // блокируем главное окно -- запрещаем ему принимать сообщения извне
                        if (wnd != null)
                            wnd.IsHitTestVisible = false;
                    }
                    // Awaiting hands control back to the dispatcher, so the UI keeps running while
                    // the assignment is pending.
                    await Task.Delay(Delay);
                }

                targetProperty.SetValue(aimportantObject, convertedValue, null);
            }
            finally
            {
                // wnd is only non-null once hit testing has been turned off, so this restores
                // exactly that change, even when the assignment throws.
                if (wnd != null)
                    wnd.IsHitTestVisible = true;
            }
        }
    }
}
