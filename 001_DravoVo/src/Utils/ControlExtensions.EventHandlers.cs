/*
 * Extension helpers for WPF elements and plain objects, mostly reached through reflection.
 * GetEventFields finds the static or instance fields behind an event by name.
 * GetRoutedEventHandlers reads a UIElement's private handler store. The insert, remove and list
 * methods build on both: for routed events they go through AddHandler and RemoveHandler, and for
 * ordinary events through the EventInfo whose name is the field name before "Event". Insertion
 * works by detaching every current handler and re-attaching them in a new order. The other helpers
 * cover unloading, bounce animation, XAML cloning, bitmap rendering, fire-and-forget tasks and
 * deferred scrolling.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Xml;
using Artefact.Animation;
using DravoVo;
using Window = System.Windows.Window;

namespace DravoVo.Utils
{
    public static partial class ControlExtensions
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool InsertRouteEventHandler(this FrameworkElement control, string eventName, Delegate action, int position = 0)
        {
            // Each failed step, whether a null argument, an empty name, no matching field or a
            // field that is not a RoutedEvent, returns false without touching the element.
            if (control == null) return false;
            if (action == null) return false;
            RoutedEvent routedEvent = null;
            List<object> eventHandlers = null;
            RoutedEventHandlerInfo[] handler = null;
            if (string.IsNullOrEmpty(eventName)) return false;
            // Only the first field whose name starts with eventName + "Event" is used, so for
            // "Click" a field such as ClickEvent is read as a static RoutedEvent.
            var field = control.GetEventFields(eventName).FirstOrDefault();
            if (field == null) return false;
            routedEvent = field.GetValue(control) as RoutedEvent;
            if (routedEvent == null) return false;
            handler = control.GetRoutedEventHandlers(routedEvent);
            eventHandlers = new List<object>();
            // Every existing handler is copied and then detached, so the full list can be re-added
            // in a new order; WPF calls routed handlers in the order they were added.
            if (handler != null)
            {
                for (var i = 0; i < handler.Length; i++)
                {
                    var info = handler[i];
                    eventHandlers.Add(info.Handler);
                    control.RemoveHandler(routedEvent, info.Handler);
                }
            }
            // A negative position counts from the end: with 3 handlers, -1 gives Max(0, 2) = 2, so
            // the new handler runs just before the last one. Values below -3 are clamped to 0.
            if (position < 0) position = Math.Max(0, eventHandlers.Count + position);
            // A position past the end is clamped to the count, so 10 with 3 handlers becomes 3 and
            // the action is appended.
            position = Math.Min(position, eventHandlers.Count);
            eventHandlers.Insert(position, action);
            // Re-adding the whole list in order puts the action at the chosen slot among the
            // handlers.
            foreach (var item in eventHandlers)
            {
                control.AddHandler(routedEvent, item as Delegate);
            }
            return true;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static IEnumerable<FieldInfo> GetEventFields(this object obj, string eventName = null)
        {
            // Runs lazily as an iterator, so nothing is reflected until the caller enumerates, and
            // a caller that stops early skips the remaining base types.
            var type = obj.GetType();
            // The filter is a prefix of the field name, not an exact match, so "Click" also
            // matches any field whose name begins with "ClickEvent".
            var filter = string.IsNullOrEmpty(eventName) ? null : $"{eventName}Event";
            do
            {
                try
                {
                    FieldInfo[] fields = null;
                    try
                    {
                        // A reflection failure at one level of the hierarchy is logged and that
                        // level yields nothing; the walk still moves on to the base type.
                        fields = type.GetFields(BindingFlags.IgnoreCase | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance | BindingFlags.FlattenHierarchy);
                    }
                    catch (Exception ex)
                    {
                        ex.LogError();
                    }
                    // The continue still runs the finally block, which advances to the base type
                    // before the loop condition is tested.
                    if (fields == null || fields.Length == 0) continue;
                    foreach (var item in fields)
                    {
                        if (filter == null || item.Name.OrdinalStartsWith(filter))
                        {
                            yield return item;
                        }
                    }
                }
                finally
                {
                    // Advancing here, rather than at the end of the try, means every exit path of
                    // the body steps up the hierarchy, and the walk ends after System.Object.
                    type = type.BaseType;
                }
            } while (type != null);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static RoutedEventHandlerInfo[] GetRoutedEventHandlers(this UIElement control, RoutedEvent re)
        {
            if (control == null) return null;
            if (re == null) return null;
            // EventHandlersStore is a non-public property of UIElement, so it is reached by
            // reflection, and the element's runtime type is searched for it.
            var info = control.GetType().GetProperty("EventHandlersStore", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public | BindingFlags.Static | BindingFlags.IgnoreCase);
            if (info == null) return null;
            object store = info.GetValue(control, null);
            // An element that has never had a handler added can have no store, and then null is
            // returned instead of an empty array.
            if (store == null) return null;
            var methodArgs = new object[] { re };
            // The store's own GetRoutedEventHandlers is invoked by name and gives the handlers
            // registered for that one routed event.
            return store.GetType().InvokeMember("GetRoutedEventHandlers", BindingFlags.InvokeMethod, null, store, methodArgs) as RoutedEventHandlerInfo[];
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Unload(this FrameworkElement element)
        {
            if (element == null)
            {
                return;
            }
            // The search looks upward from the element, with 1000 passed as its limit; if nothing
            // is found, the element is left where it is.
            FrameworkElement root = FindRecursiveParent<FrameworkElement>(element, null, 1000, false);
            if (root == null)
            {
                element = null;
                return;
            }
            // How the element is detached depends on the container type: single-content hosts have
            // their content or child cleared, while a Panel removes just this element from its
            // Children. Other container types are not detached, but they are still laid out.
            if (root is ContentControl contentControl)
            {
                contentControl.Content = null;
            }
            else if (root is ContentPresenter presenter)
            {
                presenter.Content = null;
            }
            else if (root is Border border)
            {
                border.Child = null;
            }
            else if (root is Panel panel)
            {
                panel.Children.Remove(element);
            }
            // Forcing a layout pass makes the removal take effect now instead of on the next
            // layout cycle.
            root.UpdateLayout();
            element = null;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool RemoveEventHandlerByName(this object obj, string eventName, string fullMethodName)
        {
            // The predicate compares the handler method's declaring type name and method name,
            // joined by a dot, against fullMethodName.
            return RemoveEventHandler(obj, eventName, handler => handler.GetMethodInfo().DeclaringType.GetFullTypeName() + "." + handler.GetMethodInfo().Name == fullMethodName);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool RemoveEventHandler(this object obj, string eventName, Func<Delegate, bool> find = null)
        {
            // Returns true as soon as one handler matching find is removed, so at most one handler
            // goes per call. Without a predicate, the first handler found is the one removed.
            if (obj == null) return false;
            var result = false;
            var eventFields = obj.GetEventFields(eventName);
            foreach (var prop in eventFields)
            {
                var sourceValue = prop.GetValue(obj);
                if (sourceValue == null) continue;
                if (sourceValue is RoutedEvent re)
                {
                    if (obj is FrameworkElement control && re != null)
                    {
                        // Routed events are handled only when obj is a FrameworkElement, because
                        // their handlers live in the element's store and not in the field itself.
                        var eventHandlers = control.GetRoutedEventHandlers(re);
                        if (eventHandlers != null)
                        {
                            for (var i = 0; i < eventHandlers.Length; i++)
                            {
                                var info = eventHandlers[i];
                                if (find == null || find(info.Handler))
                                {
                                    control.RemoveHandler(re, info.Handler);
                                    return true;
                                }
                            }
                            // The result becomes true once a handler list was read, even when no
                            // handler matched find, so true does not by itself mean that anything
                            // was removed.
                            result = true;
                        }
                    }
                }
                else if (sourceValue is Delegate @delegate && @delegate != null)
                {
                    // The field name minus its trailing "Event" is taken as the CLR event name,
                    // and removal goes through that EventInfo so any custom remove accessor runs.
                    var type = obj.GetType().GetEvent(prop.Name.LeftToLast("Event", false, StringComparison.OrdinalIgnoreCase), BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.IgnoreCase);
                    if (type != null)
                    {
                        // A multicast delegate is split into its single handlers, so find is
                        // tested against each subscriber on its own.
                        var delegates = @delegate.GetInvocationList();
                        for (var i = 0; i < delegates.Length; i++)
                        {
                            var handler = delegates[i];
                            if (find == null || find(handler))
                            {
                                type.RemoveEventHandler(obj, handler);
                                return true;
                            }
                        }
                        result = true;
                    }
                }
            }
            return result;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool InsertEventHandler(this object obj, string eventName, Delegate action, int position = 0)
        {
            var result = false;
            // Only ordinary delegate-backed events are handled here. A field holding a RoutedEvent
            // fails the Delegate cast and is skipped.
            var eventFields = obj.GetEventFields(eventName);
            foreach (var prop in eventFields)
            {
                var sourceValue = prop.GetValue(obj);
                Delegate @delegate = null;
                List<object> eventHandlers = null;
                EventInfo type = null;
                // A null field means the event has no subscribers, so insertion happens only when
                // the event already has at least one handler.
                if (sourceValue == null) continue;
                @delegate = sourceValue as Delegate;
                if (@delegate == null) continue;
                eventHandlers = new List<object>();
                type = obj.GetType().GetEvent(prop.Name.LeftToLast("Event", false, StringComparison.OrdinalIgnoreCase), BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.IgnoreCase);
                if (type != null)
                {
                    // Each current subscriber is removed through the event and then re-added with
                    // the action at the chosen index, which sets the order in which the multicast
                    // delegate invokes them.
                    var delegates = (Delegate[])@delegate.GetInvocationList();
                    for (var i = 0; i < delegates.Length; i++)
                    {
                        var handler = delegates[i];
                        eventHandlers.Add(handler);
                        type.RemoveEventHandler(obj, handler);
                    }
                    // Same clamping as the routed version: with 2 handlers, -5 becomes 0 and 7
                    // becomes 2.
                    if (position < 0) position = Math.Max(0, eventHandlers.Count + position);
                    position = Math.Min(position, eventHandlers.Count);
                    eventHandlers.Insert(position, action);
                    foreach (var item in eventHandlers)
                    {
                        type.AddEventHandler(obj, item as Delegate);
                    }
                }
                // The first field holding a delegate ends the search, and true is returned even
                // when no matching EventInfo was found for it.
                result = true;
                break;
            }
            return result;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static List<Delegate> GetEventHandlers(this object obj, string eventName, Func<Delegate, bool> find = null)
        {
            if (obj == null) return null;
            // Handlers are gathered from every matching field, both routed and ordinary, and find
            // filters them one by one.
            var result  = new List<Delegate>();
            var eventFields = obj.GetEventFields(eventName);
            foreach (var prop in eventFields)
            {
                var sourceValue = prop.GetValue(obj);
                Delegate @delegate = null;
                EventInfo type = null;
                if (sourceValue == null) continue;
                if (sourceValue is RoutedEvent re)
                {
                    if (obj is FrameworkElement control && re != null)
                    {
                        var eventHandlers = control.GetRoutedEventHandlers(re);
                        if (eventHandlers != null)
                        {
                            for (var i = 0; i < eventHandlers.Length; i++)
                            {
                                var info = eventHandlers[i];
                                if (find == null || find(info.Handler)) result.Add(info.Handler);
                            }
                        }
                    }
                }
                else if (sourceValue is Delegate del)
                {
                    @delegate = del;
                    if (@delegate != null)
                    {
                        type = obj.GetType().GetEvent(prop.Name.LeftToLast("Event", false, StringComparison.OrdinalIgnoreCase), BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.IgnoreCase);
                        if (type != null)
                        {
                            var delegates = (Delegate[])@delegate.GetInvocationList();
                            for (var i = 0; i < delegates.Length; i++)
                            {
                                var handler = delegates[i];
                                if (find == null || find(handler)) result.Add(handler);
                            }
                        }
                    }
                }
            }
            // An empty result comes back as null, not as an empty list, so callers must check for
            // null.
            return result.Count > 0 ? result : null;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static async void Forget(this Task task, bool throwExeption = true)
        {
            // A completed task whose errors are to be ignored has its Exception property read,
            // which marks any fault as observed. No await is needed in that case.
            if (task.IsCompleted && !throwExeption) _ = task.Exception;
            else
            {
                try
                {
                    // Because the method is async void, an exception rethrown here cannot be
                    // caught by the caller; it is raised on the captured synchronization context,
                    // which for WPF is the dispatcher.
                    await task;
                }
                catch
                {
                    if (!throwExeption) return;
                    throw;
                }
            }
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SetText(this Hyperlink hyperlink, string value)
        {
            // Clearing first makes the hyperlink show only the new string, added as a single
            // inline run.
            hyperlink.Inlines.Clear();
            hyperlink.Inlines.Add(value);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static T XamlClone<T>(this T obj)
        {
            // A null input returns default without serializing.
            if (obj is null) return default;
            var sb = new StringBuilder();
            var settings = new XmlWriterSettings()
            {
                Indent = true,
                ConformanceLevel = ConformanceLevel.Fragment,
                OmitXmlDeclaration = true,
                NamespaceHandling = NamespaceHandling.OmitDuplicates
            };
            var xmlWriter = XmlWriter.Create(sb, settings);
            // Expression mode writes bindings and similar expressions as markup instead of their
            // current values, so the clone keeps them live.
            var serializer = new XamlDesignerSerializationManager(xmlWriter)
            {
                XamlWriterMode = XamlWriterMode.Expression
            };
            XamlWriter.Save(obj, serializer);
            // Parsing the saved XAML builds a new object graph, and the result is cast back to T;
            // objects that XAML cannot write or read will make this throw.
            return (T)XamlReader.Load(XmlReader.Create(new StringReader(sb.ToString())));
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Bounce(this FrameworkElement element, double factor = 0.9, EaseObjectHandler onComplete = null, bool lockNavigation = false)
        {
            if (element is null) return;
            // An element that is not inside a window is not animated.
            var window = Window.GetWindow(element);
            if (window is null) return;
            if (lockNavigation) window.IsTaskbarLock(false);
            ArtefactAnimator.StopEase(element);
            Action resetCache = null;
            // A temporary bitmap cache is added only when the element had none, and only that
            // cache is cleared once the animation ends, so a cache the caller set is kept.
            if (element.CacheMode == null)
            {
                element.CacheMode = new BitmapCache
                {
                    RenderAtScale = 1,
                    EnableClearType = true
                };
                resetCache = () => SystemMethods.DoEvents(() =>
                {
                    if (element.CacheMode != null)
                    {
                        element.CacheMode = null;
                    }
                }, blockingUiMethod: true);
            }
            // Scaling from the centre makes the element shrink and grow in place instead of from
            // its top-left corner.
            element.RenderTransformOrigin = new Point(0.5, 0.5);
            element.UpdateLayout();
            // The two eases form one bounce: it shrinks to factor over 0.15 s, then starts at 0.15
            // s and returns to full size over 0.35 s. With factor 0.9 the element dips to 90 % and
            // recovers after 0.5 s in total.
            element.ScaleTo(factor, factor, 0.15, AnimationTransitions.SineEaseOut, 0);
            // The cache is reset in the first completion callback, before the caller's onComplete
            // runs.
            element.ScaleTo(1, 1, 0.35, AnimationTransitions.SineEaseOut, 0.15)
                   .OnComplete((easeObject, percent) => resetCache?.Invoke())
                   .OnComplete((easeObject, percent) => onComplete?.Invoke(easeObject, percent));
            element.InvalidateVisual();
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool IsDialog(this Window window)
        {
            // Reads the non-public _showingAsDialog field of Window by reflection, since WPF has
            // no public property for it.
            return (bool)typeof(Window).GetField("_showingAsDialog", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(window);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static BitmapSource RenderToBitmap(this FrameworkElement element)
        {
            if (element is null) return null;
            if (SystemMethods.InBrowser(element)) return null;
            // The render transform is cleared during capture so the bitmap shows the element
            // without it, and it is restored afterwards.
            var transform = element.RenderTransform;
            element.RenderTransform = null;
            element.UpdateLayout();
            var dpi = GetDpiFactor(element.GetWindow());
            var size = element.GetRenderSize();
            // The pixel size and the DPI are both divided by the same factor. If GetDpiFactor
            // returned 2, a 200×100 render size would give a 100×50 bitmap at 48 DPI.
            var defaultContainer = new RenderTargetBitmap((int)(size.Width / dpi), (int)(size.Height / dpi), 96d / dpi, 96d / dpi, PixelFormats.Pbgra32);
            // Fill the Brush
            var brush = new VisualBrush(element) { Stretch = Stretch.None };
            // draw the bitmap
            var dv = new DrawingVisual();
            // get a drawing context
            using (var dc = dv.RenderOpen())
                dc.DrawRectangle(brush, null, new Rect(new Point(), new Point(size.Width, size.Height)));
            defaultContainer.Render(dv);
            // Freezing makes the bitmap read-only, so it can be shared across threads.
            defaultContainer.Freeze();
            element.RenderTransform = transform;
            element.InvalidateVisual();
            return defaultContainer;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Vector ReduceVector(this Vector vector, double percent)
        {
            // Vector is a struct, so the caller's value is not changed; for example, (10, 4) with
            // 0.5 returns (5, 2).
            vector.X *= percent;
            vector.Y *= percent;
            return vector;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ScrollIntoView(this ItemsControl control, object item)
        {
            // Queuing at Background priority runs the scroll after pending layout and render work,
            // so items that were just added have containers to scroll to.
            control.Dispatcher.InvokeAsync(() =>
            {
                control.View().ScrollIntoView(item);
            }, DispatcherPriority.Background);
        }
    }
}
