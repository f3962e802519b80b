/*
 * Static helpers that take loosely typed object arguments, cast them to concrete WPF or
 * application types, and do one step each: a property read or write, an event subscription, a
 * string conversion or a delegate removal. Every cast is direct, so an argument of the wrong type
 * throws InvalidCastException rather than being skipped.
 */
using DravoVo.Utils;
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;

namespace DravoVo
{
    public partial class LayerWindow : BaseWindow
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetCurrentMeeting(object manager)
        {
            return ((ApplicationManager)manager).CurrentMeeting;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SetMultiSelectEnabled(object fileManager, bool value)
        {
            ((FileManager)fileManager).MultiSelectEnabled = value;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SetSelectButtonText(object fileManager, object text)
        {
            ((FileManager)fileManager).SelectButtonText = (string)text;
        }

        /// <summary>
        /// The handler must already be a DependencyPropertyChangedEventHandler, or the cast fails
        /// before anything is subscribed.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void AddIsVisibleChangedHandler(object element, object handler)
        {
            ((UIElement)element).IsVisibleChanged += (DependencyPropertyChangedEventHandler)handler;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object ConvertFromString(object converter, object text)
        {
            // A null text casts to a null string and is handed to the converter as is.
            return ((TypeConverter)converter).ConvertFromString((string)text);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void AddUnloadedHandler(object element, object handler)
        {
            ((FrameworkElement)element).Unloaded += (RoutedEventHandler)handler;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SetDependencyValue(object target, object property, object value)
        {
            ((DependencyObject)target).SetValue((DependencyProperty)property, value);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object RemoveDelegate(object source, object value)
        {
            // The source delegate is left unchanged, so callers must store the returned delegate;
            // when value's invocation list is not found, source is returned.
            return Delegate.Remove((Delegate)source, (Delegate)value);
        }
    }
}
