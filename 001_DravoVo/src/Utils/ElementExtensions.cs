using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;

namespace DravoVo.Utils
{
    /// <summary>
    /// The helpers the code calls on WPF elements, input events and exceptions.
    /// </summary>
    public static class ElementExtensions
    {
        public static readonly DependencyProperty IsTaskbarLockProperty =
            DependencyProperty.RegisterAttached("IsTaskbarLock", typeof(bool), typeof(ElementExtensions), new PropertyMetadata(false));

        private static readonly DependencyProperty StorageProperty =
            DependencyProperty.RegisterAttached("Storage", typeof(System.Collections.Concurrent.ConcurrentDictionary<string, object>), typeof(ElementExtensions));

        /// <summary>
        /// Values kept on the element under a name, such as the action that undoes what was hooked to it.
        /// </summary>
        public static System.Collections.Concurrent.ConcurrentDictionary<string, object> GetStorage(this DependencyObject element)
        {
            if (!(element.GetValue(StorageProperty) is System.Collections.Concurrent.ConcurrentDictionary<string, object> storage))
                element.SetValue(StorageProperty, storage = new System.Collections.Concurrent.ConcurrentDictionary<string, object>());
            return storage;
        }

        /// <summary>
        /// InsertRouteEventHandler for a handler written as a lambda of the routed event's form.
        /// </summary>
        public static bool InsertRouteEventHandler(this FrameworkElement control, string eventName, RoutedEventHandler action, int position = 0) =>
            ControlExtensions.InsertRouteEventHandler(control, eventName, (Delegate)action, position);

        public static Window GetWindow(this DependencyObject element) => element == null ? null : Window.GetWindow(element);

        public static Size GetRenderSize(this UIElement element) => element.RenderSize;

        public static double GetSize(this Vector vector) => vector.Length;

        public static Point GetWindowPosition(this MouseEventArgs e, Window window) => e.GetPosition(window);

        /// <summary>
        /// The list that shows the items, so that it can bring one into view.
        /// </summary>
        public static ListBox View(this ItemsControl control) => control as ListBox;

        /// <summary>
        /// Marks the window as holding the taskbar and navigation (true) or leaving them free (false).
        /// </summary>
        public static void IsTaskbarLock(this Window window, bool value) => window.SetValue(IsTaskbarLockProperty, value);

        /// <summary>
        /// The visual children of the element, at any depth, that are of type T.
        /// </summary>
        public static IEnumerable<T> ChildrenOfType<T>(this DependencyObject element) where T : DependencyObject
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(element); i++)
            {
                var child = VisualTreeHelper.GetChild(element, i);
                if (child is T match)
                    yield return match;
                foreach (var descendant in child.ChildrenOfType<T>())
                    yield return descendant;
            }
        }

        /// <summary>
        /// The sender wrapped for a switch, whatever its type: the callers' own switch picks the
        /// T case and the default case takes the rest (the overlay's buttons, which are no menu items).
        /// </summary>
        public static TrySenderResult TryExtractSender<T>(this object owner, object sender) where T : class =>
            new TrySenderResult(sender);

        public static void LogError(this Exception ex) => ServiceLocator.Default.Resolve<ILogger>()?.Error(ex);
    }

    public class TrySenderResult
    {
        public TrySenderResult(object value) => Value = value;

        public object Value { get; }
    }

    /// <summary>
    /// Running work on the UI thread after what is already queued there.
    /// </summary>
    public static class SystemMethods
    {
        public static void DoEvents(Action action, bool blockingUiMethod = false)
        {
            var dispatcher = Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;
            if (blockingUiMethod)
                dispatcher.Invoke(action, DispatcherPriority.Background);
            else
                dispatcher.InvokeAsync(action, DispatcherPriority.Background);
        }

        /// <summary>
        /// Whether the element runs inside a browser (an XBAP), where it can't be rendered to a bitmap.
        /// </summary>
        public static bool InBrowser(DependencyObject element) => BrowserInteropHelper.IsBrowserHosted;
    }
}
