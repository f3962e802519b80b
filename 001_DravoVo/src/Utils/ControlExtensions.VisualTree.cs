using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DravoVo.Utils
{
    public static partial class ControlExtensions
    {
        /// <summary>
        /// return the last UIElement that is subscribed to the MouseUp event
        /// while being displayed on the Same zindex as element
        /// </summary>
        /// <param name="panel">The panel to search</param>
        /// <param name="zIndex">The z index to search for</param>
        /// <param name="element">The element to search for</param>
        /// <returns></returns>
        public static FrameworkElement GetLastSubscribedUIElementInPanelSameZIndex(this Panel panel, int zIndex, FrameworkElement element)
        {
            // The query is lazy, so ZIndex values and the Children collection are read when the
            // loop below runs, not here. Only children at exactly this ZIndex are considered, and
            // the given element itself is skipped by reference.
            var query = panel.Children.Cast<UIElement>()
                                      .Where(child => zIndex == Panel.GetZIndex(child) && child != element)
                                      .Reverse();

            foreach (UIElement child in query)
            {
                // MouseUpEvent is a static field, so the instance passed to GetValue is ignored
                // and the same RoutedEvent comes back for every child.
                FieldInfo inputMouseUpField = typeof(UIElement).GetField("MouseUpEvent", BindingFlags.Public | BindingFlags.Static);
                if (inputMouseUpField.GetValue(child) is RoutedEvent inputMouseUp)
                {
                    // EventHandlersStore is a non-public instance property read through
                    // reflection. It is null when the child has never had a handler added, and
                    // such children are skipped.
                    object store = typeof(UIElement).GetProperty("EventHandlersStore", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(child, null);
                    if (store != null)
                    {
                        // GetRoutedEventHandlers is invoked on the store for the MouseUp event
                        // only. If the method is not found, or the result is not a
                        // RoutedEventHandlerInfo array, handlers is null and the null-conditional
                        // chain below yields a null handler.
                        var handlers = store.GetType().GetMethod("GetRoutedEventHandlers", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)?.Invoke(store, new object[] { inputMouseUp }) as RoutedEventHandlerInfo[];
                        // RoutedEventHandlerInfo is a struct, so on an empty array LastOrDefault
                        // returns a default value whose Handler is null. An empty array therefore
                        // counts as not subscribed.
                        var handler = handlers?.LastOrDefault().Handler;
                        if (handler != null)
                        {
                            // Returns the last subscribed child in Children order. A child that
                            // is a UIElement but not a FrameworkElement gives null here, and the
                            // search stops anyway.
                            return child as FrameworkElement;
                        }

                    }
                }
            }
            // Reached when no child at this ZIndex has a MouseUp handler, including when the panel
            // is empty.
            return null;
        }

        /// <summary>
        /// Get last subscribed UI element in a panel
        /// </summary>
        /// <param name="panel">The panel to search</param>
        /// <param name="element">The element to search for</param>
        /// <returns></returns>
        public static FrameworkElement GetLastSubscribedUIElementInPanel(this Panel panel, FrameworkElement element)
        {
            // Same search as the ZIndex variant but across all children, skipping only the given
            // element by reference. A null element skips nothing, because no child is null.
            var query = panel.Children.Cast<UIElement>()
                                      .Where(child => child != element)
                                      .Reverse();

            foreach (UIElement child in query)
            {
                FieldInfo inputMouseUpField = typeof(UIElement).GetField("MouseUpEvent", BindingFlags.Public | BindingFlags.Static);
                if (inputMouseUpField.GetValue(child) is RoutedEvent inputMouseUp)
                {
                    object store = typeof(UIElement).GetProperty("EventHandlersStore", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(child, null);
                    if (store != null)
                    {
                        var handlers = store.GetType().GetMethod("GetRoutedEventHandlers", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)?.Invoke(store, new object[] { inputMouseUp }) as RoutedEventHandlerInfo[];
                        // An empty handler array yields a default struct with a null Handler, so
                        // the child is passed over.
                        var handler = handlers?.LastOrDefault().Handler;
                        if (handler != null)
                        {
                            // Returns the last match in Children order. A non-FrameworkElement
                            // match returns null and ends the search.
                            return child as FrameworkElement;
                        }

                    }
                }
            }
            return null;

        }
        /// <summary>
        /// Get subscribed UI Element with the highest zindex
        /// </summary>
        /// <param name="panel">The panel to search</param>
        /// <param name="element">The element to search for</param>
        public static FrameworkElement GetTopSubscribedUIElementInPanel(this Panel panel, FrameworkElement element = null)
        {
            // OrderByDescending is a stable sort, so children with equal ZIndex keep their
            // Children order. For example, ZIndex values 1, 3, 3 are visited as the two 3s in
            // their original order, then the 1.
            var query = panel.Children.Cast<UIElement>()
                                      .Where(child =>  child != element)
                                      .OrderByDescending(child => Panel.GetZIndex(child));

            

            foreach (UIElement child in query)
            {
                FieldInfo inputMouseUpField = typeof(UIElement).GetField("MouseUpEvent", BindingFlags.Public | BindingFlags.Static);
                if (inputMouseUpField.GetValue(child) is RoutedEvent inputMouseUp)
                {
                    object store = typeof(UIElement).GetProperty("EventHandlersStore", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(child, null);
                    if (store != null)
                    {
                        var handlers = store.GetType().GetMethod("GetRoutedEventHandlers", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)?.Invoke(store, new object[] { inputMouseUp }) as RoutedEventHandlerInfo[];
                        // A default RoutedEventHandlerInfo from an empty array has a null Handler,
                        // so that child is treated as unsubscribed.
                        var handler = handlers?.LastOrDefault().Handler;
                        if (handler != null)
                        {
                            // The highest-ZIndex subscribed child wins. If it is not a
                            // FrameworkElement, the result is null even when lower children would
                            // match.
                            return child as FrameworkElement;
                        }

                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Get all the UIElements that are subscribed to the MouseUp event
        /// </summary>
        /// <param name="panel">The panel to search</param>
        /// <returns></returns>
        public static List<FrameworkElement> GetSubscribedFrameworkElementsInPanel(this Panel panel)
        {
            // Always returns a list, empty when nothing matches, never null.
            List<FrameworkElement> elements = new List<FrameworkElement>();
            var query = panel.Children.Cast<UIElement>();
            foreach (UIElement child in query)
            {

                FieldInfo inputMouseUpField = typeof(UIElement).GetField("MouseUpEvent", BindingFlags.Public | BindingFlags.Static);
                if (inputMouseUpField.GetValue(child) is RoutedEvent inputMouseUp)
                {
                    object store = typeof(UIElement).GetProperty("EventHandlersStore", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(child, null);
                    if (store != null)
                    {
                        // Only MouseUp handlers are inspected, and handlers added for other events
                        // do not count.
                        var handlers = store.GetType().GetMethod("GetRoutedEventHandlers", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)?.Invoke(store, new object[] { inputMouseUp }) as RoutedEventHandlerInfo[];
                        var handler = handlers?.LastOrDefault().Handler;
                        if (handler != null)
                        {
                            FrameworkElement frameworkElement = child as FrameworkElement;
                            // Subscribed children that are not FrameworkElements are left out
                            // instead of adding null entries.
                            if (frameworkElement != null)
                                elements.Add(frameworkElement);
                        }

                    }
                }
            }
            return elements;
        }

        //
        // Summary:
        //     Returns the first visual child within a visual tree object model.
        //
        // Parameters:
        //   parent:
        //     An object to process the visual tree for.
        //
        // Type parameters:
        //   T:
        //     A type to attempt cast to.
        //
        // Returns:
        //     A type that derives form System.Windows.DependencyObject, or null if not found.
        public static T FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
        {
            // The parent itself is never returned. Only its descendants are searched.
            return FindVisualChildOrSelf<T>(parent, includeSelf: false);
        }

        //
        // Summary:
        //     Returns the first visual child or the provided control, within a visual tree
        //     object model
        //
        // Parameters:
        //   parent:
        //     A System.Windows.DependencyObject object to process the visual tree for.
        //
        // Type parameters:
        //   T:
        //     A type to attempt cast to.
        //
        // Returns:
        //     An object that derives from type System.Windows.DependencyObject, or null if
        //     no applicable type found.
        public static T FindVisualChildOrSelf<T>(DependencyObject parent, bool includeSelf) where T : DependencyObject
        {
            if (parent == null)
            {
                return null;
            }

            T self;
            // With includeSelf, a parent that is already a T is returned without walking its
            // children.
            if (includeSelf && (self = parent as T) != null)
            {
                return self;
            }

            T result = null;
            int childrenCount = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < childrenCount; i++)
            {
                // Ends the loop once an earlier sibling subtree produced a match, making the
                // search depth-first in child order.
                if (result != null)
                {
                    break;
                }

                // The child's own type is tested before recursing into it, so the nearest matching
                // descendant in each branch is preferred.
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);
                T val;
                if ((val = child as T) == null)
                {
                    // Recursion excludes the child itself, which was already tested just above.
                    result = FindVisualChild<T>(child);
                }
                else
                {
                    result = val;
                }
            }

            return result;
        }

        //
        // Summary:
        //     Finds the first visual child and all the children of the visual child recursively
        //     within a visual tree object model
        //
        // Parameters:
        //   parent:
        //     A System.Windows.DependencyObject type to process the visual tree for.
        //
        // Type parameters:
        //   T:
        //     A type to attempt cast to.
        //
        // Returns:
        //     An IEnumerable of objects or values
        public static IEnumerable<T> FindAllVisualChildren<T>(DependencyObject parent) where T : DependencyObject
        {
            if (parent == null)
            {
                yield break;
            }

            int childrenCount = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < childrenCount; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);
                T val;
                // A child that is a T is yielded first, then every match inside its subtree.
                if ((val = child as T) != null)
                {
                    yield return val;
                }

                foreach (T descendant in FindAllVisualChildren<T>(child))
                {
                    yield return descendant;
                }
            }
        }

        //
        // Summary:
        //     Finds all visual children and children of any visual children within a type,
        //     provided or itself, contained within a visual tree object model.
        //
        // Parameters:
        //   parent:
        //     A System.Windows.DependencyObject to process the visual tree for.
        //
        //   includeSelf:
        //     Flag to indicate whether to attempt casting to type.
        //
        // Type parameters:
        //   T:
        //     A type to attempt cast to.
        //
        // Returns:
        //     An IEnumerable of objects or values.
        public static IEnumerable<T> FindAllVisualChildrenOrSelf<T>(DependencyObject parent, bool includeSelf) where T : DependencyObject
        {
            // The results are copied into a list, so the visual tree is walked once, when this
            // method runs, and not on later enumeration.
            List<T> list = new List<T>();
            if (parent == null)
            {
                return list;
            }

            T val;
            if (includeSelf && (val = parent as T) != null)
            {
                // With includeSelf, the parent comes first in the list, ahead of any descendants.
                list.Add(val);
            }

            IEnumerable<T> collection = FindAllVisualChildren<T>(parent);
            list.AddRange(collection);
            return list;
        }

        //
        // Summary:
        //     Return a descendant child within a visual tree object model based on search
        //     criteria.
        //
        // Parameters:
        //   sourceParent:
        //     An object to process the visual tree for.
        //
        //   name:
        //     The name, or x:name of the object (within its name scope) to find.
        //
        // Type parameters:
        //   T:
        //     A type to attempt cast to.
        //
        // Returns:
        //     A type that derives form DependencySource, or null if object isn't found.
        public static T FindVisualChildByName<T>(this DependencyObject sourceParent, string name) where T : DependencyObject
        {
            if (sourceParent == null)
            {
                return null;
            }

            T result = null;
            int childrenCount = VisualTreeHelper.GetChildrenCount(sourceParent);
            for (int i = 0; i < childrenCount; i++)
            {
                if (result != null)
                {
                    break;
                }

                DependencyObject dependencyObject = VisualTreeHelper.GetChild(sourceParent, i);
                // object.Equals is used so that a null name matches an element whose Name value is
                // null. Every element is checked, not only FrameworkElements, since GetValue works
                // on any DependencyObject.
                if (object.Equals(name, dependencyObject.GetValue(FrameworkElement.NameProperty)))
                {
                    // When the name matches but the type is not T, the cast gives null and the
                    // search continues with later siblings. The matching element's own subtree is
                    // not searched.
                    result = dependencyObject as T;
                }
                else
                {
                    // Descends depth-first into the child, so a match deeper in an earlier child
                    // wins over a later sibling.
                    result = dependencyObject.FindVisualChildByName<T>(name);
                }
            }

            return result;
        }

        //
        // Summary:
        //     Use this to update a StaticResource value in the application resources.
        public static void SetStaticResource(this Type t, string name, object value)
        {
            // The application resource dictionary is used whatever the receiver is. The receiver
            // value is never read.
            if (Application.Current.Resources.Contains(name))
            {
                // Only existing keys are replaced. An unknown name is silently ignored, and no new
                // key is added.
                Application.Current.Resources[name] = value;
            }
        }

        //
        // Summary:
        //     Use this to update a StaticResource value used by this window.
        public static void SetStaticResource(this Window W, string name, object value)
        {
            // The window argument is unused, and the update goes to application-level resources.
            if (Application.Current.Resources.Contains(name))
            {
                Application.Current.Resources[name] = value;
            }
        }

        //
        // Summary:
        //     Use this to update a StaticResource value used by this Page.
        //
        // Parameters:
        //   element:
        //     The element that send the request.
        //
        //   name:
        //     the name of the StaticResource key
        //
        //   value:
        //     The new value for this StaticResource
        public static void SetStaticResource(this Page element, string name, object value)
        {
            Application resources = Application.Current;
            // Does nothing for keys absent from the application resources.
            if (resources.Resources.Contains(name))
            {
                resources.Resources[name] = value;
            }
        }

        //
        // Summary:
        //     Use this to update a StaticResource value used by this Element.
        //
        // Parameters:
        //   element:
        //     The element that send the request.
        //
        //   name:
        //     the name of the StaticResource key
        //
        //   value:
        //     The new value for this StaticResource
        public static void SetStaticResource(this Grid element, string name, object value)
        {
            Application resources = Application.Current;
            // The grid argument is unused, and only an existing application resource key is
            // replaced.
            if (resources.Resources.Contains(name))
            {
                resources.Resources[name] = value;
            }
        }

        //
        // Summary:
        //     Use this to update a StaticResource value used by this Element.
        //
        // Parameters:
        //   element:
        //     The element that send the request.
        //
        //   name:
        //     the name of the StaticResource key
        //
        //   value:
        //     The new value for this StaticResource
        public static void SetStaticResource(this UserControl element, string name, object value)
        {
            Application resources = Application.Current;
            // The user control argument is unused, and only an existing application resource key
            // is replaced.
            if (resources.Resources.Contains(name))
            {
                resources.Resources[name] = value;
            }
        }

        //
        // Summary:
        //     Use this to update the stylesheet resource defiened in a resourcedictionary
        //     object.
        //
        // Parameters:
        //   element:
        //     The element that needs to obtain the stylesheet resource.
        //
        //   name:
        //     The name of the resourcedictionary key.
        //
        //   value:
        //     The new value or object for this resource.
        public static void SetStaticResource(this VisualBrush element, string name, object value)
        {
            Application resources = Application.Current;
            // The brush argument is unused, and the update goes to application resources.
            if (resources.Resources.Contains(name))
            {
                resources.Resources[name] = value;
            }
        }

        //
        // Summary:
        //     Use this to update a StaticResource value used by this Element.
        //
        // Parameters:
        //   element:
        //     The element that send the request.
        //
        //   name:
        //     the name of the StaticResource key
        //
        //   value:
        //     The new value for this StaticResource
        public static void SetStaticResource(this Border element, string name, object value)
        {
            Application resources = Application.Current;
            // The border argument is unused, and only an existing application resource key is
            // replaced.
            if (resources.Resources.Contains(name))
            {
                resources.Resources[name] = value;
            }
        }

        /// <summary>
        /// Takes object so it can be called on any value. Non-DependencyObjects give null.
        /// </summary>
        public static T GetParent<T>(this object child) where T : DependencyObject
        {
            DependencyObject obj = child as DependencyObject;
            if (obj == null)
            {
                return null;
            }

            // Only the immediate visual parent is returned, and null when it is not a T or when
            // there is none.
            DependencyObject parent = VisualTreeHelper.GetParent(obj);
            return parent as T;
        }

        //
        // Summary:
        //     The FROM PROPERTY FOUND ON TARGET is used to convert the type of target you are
        //     searching for to an immediate From value and use Identity value to locate the
        //     control in the visual tree.
        //
        // Parameters:
        //   identity:
        //     The value that you are trying locate either a Name property value or an ElementName
        //     property value.
        //
        // Type parameters:
        //   T:
        //     A type to cast to, this type has a where clause of type DependencyObject.
        //
        // Returns:
        //     A type derived from DependencyObject, or null if the control isn't found.
        public static T FromPropertyFoundInTarget<T>(string identity) where T : DependencyObject
        {
            // Windows are searched in Application.Current.Windows order, and the first window with
            // a match wins.
            foreach (Window window in Application.Current.Windows)
            {
                T val = window.FindVisualChildByName<T>(identity);
                if (val != null)
                {
                    return val;
                }
            }

            return null;
        }

        //
        // Summary:
        //     Returns the element itself or the first parent in the visual tree that is of
        //     the requested type.
        //
        // Parameters:
        //   element:
        //     The current element.
        //
        // Type parameters:
        //   T:
        //     A type to cast to, this type has a where clause of type DependencyObject.
        //
        // Returns:
        //     A type derived from DependencyObject, or null if not found.
        public static T FindParentOfType<T>(this DependencyObject element) where T : DependencyObject
        {
            if (element == null)
            {
                return null;
            }

            // The element itself is returned when it already is a T, before any parent is looked
            // at.
            if (element is T)
            {
                return element as T;
            }

            DependencyObject parent = element.GetParent<DependencyObject>();
            Type typeFromHandle = typeof(T);
            while (parent != null)
            {
                if (parent.GetType() == typeFromHandle || typeFromHandle.IsInstanceOfType(parent))
                {
                    return parent as T;
                }

                // At the first Control ancestor, the search restarts from that control through
                // this same overload. That control is then tested against T itself before the walk
                // continues upward.
                if (parent is Control)
                {
                    return (parent as Control).FindParentOfType<T>();
                }

                parent = parent.GetParent<DependencyObject>();
            }

            return null;
        }

        //
        // Summary:
        //     Returns the first parent in the visual tree that is of the requested type and
        //     has the given name.
        //
        // Parameters:
        //   element:
        //     The current element.
        //
        //   identity:
        //     The Name property value of the parent to find.
        //
        //   userControl:
        //     The control we are currently working in.
        //
        // Type parameters:
        //   T:
        //     A type to cast to, this type has a where clause of type DependencyObject.
        //
        // Returns:
        //     A type derived from DependencyObject, or null if not found.
        public static T FindParentOfType<T>(this DependencyObject element, string identity, UserControl userControl) where T : DependencyObject
        {
            if (element == null)
            {
                return null;
            }

            // A null identity is turned into an empty string so that identity.Equals can be called
            // below without a null receiver.
            identity = (string.IsNullOrEmpty(identity) ? "" : identity);
            DependencyObject dependencyObject = element.GetParent<DependencyObject>();
            Type typeFromHandle = typeof(T);
            while (dependencyObject != null)
            {
                if ((dependencyObject.GetType() == typeFromHandle || typeFromHandle.IsInstanceOfType(dependencyObject)) && identity.Equals((dependencyObject as FrameworkElement).Name))
                {
                    return dependencyObject as T;
                }

                if (dependencyObject is Control)
                {
                    Control control = dependencyObject as Control;
                    // A control that still has a visual parent hands off to the name-less
                    // overload, so the identity is no longer checked above this point.
                    if (VisualTreeHelper.GetParent(control) != null)
                    {
                        return control.FindParentOfType<T>();
                    }

                    ContentControl contentControl = dependencyObject as ContentControl;
                    // A detached ContentControl whose content is a UIElement continues the named
                    // search from that content instead, unless the search already came from it.
                    if (contentControl != null && contentControl.Content is UIElement && contentControl.Content != element && !((UIElement)contentControl.Content).IsAncestorOf(element))
                    {
                        UIElement element2 = contentControl.Content as UIElement;
                        return element2.FindParentOfType<T>(identity, userControl);
                    }
                }

                // Reached for non-Control ancestors and for Controls with no visual parent whose
                // content gave no UIElement.
                dependencyObject = dependencyObject.GetParent<DependencyObject>();
            }

            return null;
        }
    }
}
