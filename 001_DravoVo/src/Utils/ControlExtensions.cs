using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Reflection;
using static Artefact.Animation.ArtefactAnimator;
using Artefact.Animation;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace DravoVo.Utils
{
    public static partial class ControlExtensions
    {
        /// <summary>
        /// IgnoreCase lets member lookups by name match regardless of case. Instance and Static
        /// together cover both kinds of members.
        /// </summary>
        public const BindingFlags AllBindingFlags = BindingFlags.IgnoreCase | BindingFlags.Instance |
                                                    BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// Freezes an element to improve performance.
        /// </summary>
        /// <param name="freezable"></param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void TryFreeze(this Freezable freezable)
        {
            if (freezable == null) return;

            try
            {
                // CanFreeze is false for objects that are animated or data-bound. Any exception
                // from Freeze is swallowed, so the object simply stays mutable.
                if (freezable.CanFreeze) freezable.Freeze();
            }
            catch
            {
                // ignored
            }
        }

        /// <summary>
        /// Returns the first parent with specified type, and that ClipToBounds property is true.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="child"></param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static T GetClipParent<T>(this DependencyObject child) where T : DependencyObject
        {
            var parent = child;

            while (parent != null)
            {
                // The cast assumes every ancestor of type T is a FrameworkElement.
                if (parent is T && (parent as FrameworkElement).ClipToBounds) break;
                parent = VisualTreeHelper.GetParent(parent);
            }

            if (parent != null && parent is T)
            {
                return parent as T;
            }

            // If no clipping ancestor of type T exists, the whole window is searched for the first
            // T, whatever its ClipToBounds is. If the child is in no window, this yields null.
            var window = Window.GetWindow(child);

            return window.FindRecursiveChild<T>(null, 1000, false);
        }

        /// <summary>
        /// Returns true if the element is disposed.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool IsDisposed(this Visual element)
        {
            if (element == null) return true;

            try
            {
                var source = PresentationSource.FromVisual(element);
                // A null source means the visual is not connected to any shown window. Such
                // visuals count as disposed, so GetBounds returns an empty Rect for them.
                if (source == null) return true;

                return source.IsDisposed;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Sets the ZIndex of a FrameworkElement to the highest value available in its parent.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int SwapToFront(this FrameworkElement element)
        {
            int zIndex = 0;
            //we use LINQ because it will automatically ignore non-FrameworkElement children

            var panel = element.FindRecursiveParent<Panel>();
            // Children are sorted by ZIndex, highest first. Example: siblings at 0, 2 and 5, with
            // the element at 2, give top 5, so the element is set to 6.
            var siblings = panel.Children.OfType<UIElement>().OrderByDescending(p => Panel.GetZIndex(p));

            var topElement = siblings.First();

            if (topElement != element)
            {
                zIndex = Panel.GetZIndex(topElement) + 1;
            }
            else
            {
                zIndex = Panel.GetZIndex(topElement);

                // If the element is already the only one at the top value, it keeps that value and
                // nothing is written. If it ties with a sibling at 5, it moves to 6.
                if (!siblings.Any(x => x != element && Panel.GetZIndex(x) == zIndex)) return zIndex;

                zIndex = zIndex + 1;
            }

            // SetCurrentValue keeps the item style's ZIndex binding, which stores and sends the order.
            element.SetCurrentValue(Panel.ZIndexProperty, zIndex);

            return zIndex;
        }

        /// <summary>
        /// Sets the ZIndex of a FrameworkElement to the lowest value available in its parent.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int SwapToBack(this FrameworkElement element)
        {
            int zIndex = 0;
            //we use LINQ because it will automatically ignore non-FrameworkElement children

            var panel = element.FindRecursiveParent<Panel>();
            // This is the mirror of SwapToFront, lowest first. Example: siblings at 0, 2 and 5,
            // with the element at 5, set the element to -1. A tie at the lowest value moves it one
            // below.
            var siblings = panel.Children.OfType<UIElement>().OrderBy(p => Panel.GetZIndex(p));

            var topElement = siblings.First();

            if (topElement != element)
            {
                zIndex = Panel.GetZIndex(topElement) - 1;
            }
            else
            {
                zIndex = Panel.GetZIndex(topElement);

                if (!siblings.Any(x => x != element && Panel.GetZIndex(x) == zIndex)) return zIndex;

                zIndex = zIndex - 1;
            }

            // SetCurrentValue keeps the item style's ZIndex binding, which stores and sends the order.
            element.SetCurrentValue(Panel.ZIndexProperty, zIndex);

            return zIndex;
        }

        /// <summary>
        /// Finds the first parent of specific type parent as it traverses up the visual/element tree.
        /// </summary>
        /// <typeparam name="T">The parent DependencyObject to search for.</typeparam>
        /// <param name="child">This element to start the search from.</param>
        /// <param name="func">The function to meet additional conditions.</param>
        /// <param name="maxRecursion">How many levels to search for.</param>
        /// <param name="includeSelf">Include this element in the search.</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static T FindRecursiveParent<T>(this DependencyObject child, Func<T, bool> func = null, int maxRecursion = 1000,
                                               bool includeSelf = false) where T : DependencyObject
        {
            if (child == null) return null;

            //get parent item
            DependencyObject parentObject = includeSelf ? child : TryGetVisualParent(child);
            // If there is no visual parent, the search falls back to the logical parent. That
            // covers elements that sit only in the logical tree, such as popup content. When
            // includeSelf is true this fallback never runs, because the child itself is used.
            if (parentObject == null) parentObject = TryGetLogicalParent(child);

            //we've reached the end of the tree
            if (parentObject == null) return null;

            //check if the parent matches the type we're looking for
            if (parentObject is T parent)
            {
                if (func == null || func(parent)) return parent;
            }

            if (maxRecursion < 1) return null;

            //use recursion to proceed with next level
            var result = FindRecursiveParent<T>(parentObject, func, (maxRecursion - 1));
            if (result != null) return result;

            return null;
        }

        /// <summary>
        /// Finds the first parent of specific type and with matching name as it traverses up the visual/element tree.
        /// </summary>
        /// <typeparam name="T">The parent DependencyObject to search for.</typeparam>
        /// <param name="child">This element to start the search from.</param>
        /// <param name="name">The name that the parent must have.</param>
        /// <param name="maxRecursion">How many levels to search for.</param>
        /// <param name="includeSelf">Include this element in the search.</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static T FindRecursiveParentByName<T>(this DependencyObject child, string name = "", int maxRecursion = 1000,
                                                     bool includeSelf = false) where T : DependencyObject
        {
            if (child == null || string.IsNullOrEmpty(name)) return null;

            // The predicate casts to FrameworkElement. T must be FrameworkElement or a subclass,
            // or the first match of type T throws InvalidCastException.
            return FindRecursiveParent<T>(child, x => ((FrameworkElement)(object)x).Name == name, maxRecursion, includeSelf);
        }

        /// <summary>
        /// Finds the first child with specific type and name, traversing down the visual/element tree recursively.
        /// </summary>
        /// <typeparam name="T">The child DependencyObject to search for.</typeparam>
        /// <param name="parent">This element to start the search from.</param>
        /// <param name="name">The name that the child must have.</param>
        /// <param name="maxRecursion">How many levels to search for.</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static T FindRecursiveChildByName<T>(this DependencyObject parent, string name = "", int maxRecursion = 1000) where T : DependencyObject
        {
            if (parent == null || string.IsNullOrEmpty(name)) return null;

            // As with the parent search, T must be FrameworkElement or a subclass for the name
            // cast.
            return FindRecursiveChild<T>(parent, x => ((FrameworkElement)(object)x).Name == name, maxRecursion);
        }

        /// <summary>
        /// Finds the first child of specific type, traversing down the visual/element tree recursively.
        /// </summary>
        /// <remarks>Original Source: https://stackoverflow.com/questions/974598/find-all-controls-in-wpf-window-by-type/</remarks>
        /// <typeparam name="T">The child DependencyObject to search for.</typeparam>
        /// <param name="parent">This element to start the search from.</param>
        /// <param name="func">The function to meet additional conditions.</param>
        /// <param name="maxRecursion">How many levels to search for.</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static T FindRecursiveChild<T>(this DependencyObject parent, Func<T, bool> func = null,
                                              int maxRecursion = 1000, bool includeSelf = false) where T : DependencyObject
        {
            if (parent == null) return null;

            if(includeSelf)
            {
                //check if the child matches the type we're looking for
                var check = parent as T;
                if (check != null)
                {
                    if (func == null || func(check)) return check;
                }
            }

            int childrenCount = VisualTreeHelper.GetChildrenCount(parent);
            if (childrenCount <= 0) return null;

            // The search is depth-first. Each child is tested before its own subtree, so the first
            // match in pre-order wins and nearer siblings that come later lose to deeper
            // descendants that come earlier.
            for (int i = 0; i <= childrenCount - 1; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);

                //check if the child matches the type we're looking for
                var check = child as T;
                if (check != null)
                {
                    if (func == null || func(check)) return check;
                }

                // With maxRecursion below one, the direct children are still tested, but nothing
                // below them is searched.
                if (maxRecursion < 1) continue;

                // includeSelf is not passed on, because this child was already tested above.
                var result = FindRecursiveChild<T>(child, func, (maxRecursion - 1));

                if (result != null) return result;
            }

            return null;
        }

        /// <summary>
        /// Finds all child of specific type, traversing down the visual/element tree recursively.
        /// </summary>
        /// <remarks>Original Source: https://stackoverflow.com/questions/974598/find-all-controls-in-wpf-window-by-type/</remarks>
        /// <typeparam name="T">The child DependencyObject to search for.</typeparam>
        /// <param name="parent">This element to start the search from.</param>
        /// <param name="func">The function to meet additional conditions.</param>
        /// <param name="maxRecursion">How many levels to search for.</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static List<T> FindRecursiveChilds<T>(this DependencyObject parent, Func<T, bool> func = null,
                                                     int maxRecursion = 1000) where T : DependencyObject
        {
            if (parent == null) return null;

            var list = new List<T>();

            int childrenCount = VisualTreeHelper.GetChildrenCount(parent);
            // An element with no visual children returns null rather than an empty list.
            if (childrenCount <= 0) return null;

            for (int i = 0; i <= childrenCount - 1; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);

                //check if the child matches the type we're looking for
                if (child is T)
                {
                    if (func == null || func((T)child)) list.Add((T)child);
                }

                if (maxRecursion < 1) continue;

                var result = FindRecursiveChilds<T>(child, func, (maxRecursion - 1));
                if (result != null && result.Count > 0) list.AddRange(result);
            }

            // The result is null, not an empty list, when nothing matches, so callers must check
            // for null.
            if (list.Count <= 0) return null;
            return list;
        }

        /// <summary>
        /// Returns the parent of the VisualTree object.
        /// </summary>
        /// <param name="child"></param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static DependencyObject TryGetVisualParent(DependencyObject child)
        {
            try
            {
                return VisualTreeHelper.GetParent(child);
            }
            catch
            {
                //ignored
            }

            return null;
        }

        /// <summary>
        /// Returns the parent of the LogicalTree object.
        /// </summary>
        /// <param name="child"></param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static DependencyObject TryGetLogicalParent(DependencyObject child)
        {
            try
            {
                return LogicalTreeHelper.GetParent(child);
            }
            catch
            {
                //ignored
            }

            return null;
        }

        /// <summary>
        /// Finds the first child of specific type and name, traversing down the logical tree recursively.
        /// </summary>
        /// <typeparam name="T">The child DependencyObject to search for.</typeparam>
        /// <param name="parent">This element to start the search from.</param>
        /// <param name="name">The name that the child must have.</param>
        /// <param name="maxRecursion">How many levels to search for.</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static T FindRecursiveLogicalChildByName<T>(this DependencyObject parent, string name = "", int maxRecursion = 1000) where T : DependencyObject
        {
            if (parent == null || string.IsNullOrEmpty(name)) return null;

            // T must be FrameworkElement or a subclass for the name cast.
            return FindRecursiveLogicalChild<T>(parent, x => ((FrameworkElement)(object)x).Name == name, maxRecursion);
        }

        /// <summary>
        /// Generates the next item container.
        /// </summary>
        /// <param name="itms"></param>
        /// <param name="itemIndex"></param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static DependencyObject ForceItemGeneration(this ItemsControl itms, int itemIndex)
        {
            IItemContainerGenerator generator = itms.ItemContainerGenerator;
            var position = generator.GeneratorPositionFromIndex(itemIndex);

            // Passing true lets generation start on an item that is already realized. The using
            // block must dispose the generator before returning, or it stays inside its generation
            // batch.
            using (var disposable = generator.StartAt(position, GeneratorDirection.Forward, true))
            {
                var container = generator.GenerateNext();
                if (container != null)
                {
                    // PrepareItemContainer applies the item's template and data to the new
                    // container. Without it a caller would get an empty container.
                    generator.PrepareItemContainer(container);
                    return container;
                }
            }

            return null;
        }

        /// <summary>
        /// Gets the playback state of a MediaElement.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static System.Windows.Controls.MediaState GetMediaState(this MediaElement element)
        {
            // Reads two private fields of the WPF MediaElement by name, because the framework
            // exposes no public playback state. If either field is missing, GetField returns null
            // and the next line throws NullReferenceException. Nothing here catches it.
            var helperField = typeof(MediaElement).GetField("_helper", BindingFlags.NonPublic | BindingFlags.Instance);
            var helperObject = helperField.GetValue(element);

            var stateField = helperObject.GetType().GetField("_currentState", BindingFlags.NonPublic | BindingFlags.Instance);
            return (MediaState)stateField.GetValue(helperObject);
        }

        /// <summary>
        /// Finds the first child of specific type, traversing down the logical tree recursively.
        /// </summary>
        /// <typeparam name="T">The child DependencyObject to search for.</typeparam>
        /// <param name="parent">This element to start the search from.</param>
        /// <param name="func">The function to meet additional conditions.</param>
        /// <param name="maxRecursion">How many levels to search for.</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static T FindRecursiveLogicalChild<T>(this DependencyObject parent, Func<T, bool> func = null,
                                                     int maxRecursion = 1000, bool includeSelf = false) where T : DependencyObject
        {
            if (parent == null) return null;

            if (includeSelf)
            {
                //check if the child matches the type we're looking for
                var check = parent as T;
                if (check != null)
                {
                    if (func == null || func(check)) return check;
                }
            }

            // Logical children can be plain objects such as string content, which is why
            // non-DependencyObject entries are skipped below.
            foreach (var child in LogicalTreeHelper.GetChildren(parent))
            {
                //we need to make sure the logical child is a dependency object
                if (!(child is DependencyObject)) continue;

                //check if the child matches the type we're looking for
                if (child is T)
                {
                    if (func == null || func((T)child)) return (T)child;
                }

                if (maxRecursion < 1) continue;

                var result = FindRecursiveLogicalChild<T>((DependencyObject)child, func, (maxRecursion - 1));

                if (result != null) return result;
            }

            return null;
        }

        /// <summary>
        /// Finds all child of specific type, traversing down the logical tree recursively.
        /// </summary>
        /// <typeparam name="T">The child DependencyObject to search for.</typeparam>
        /// <param name="parent">This element to start the search from.</param>
        /// <param name="func">The function to meet additional conditions.</param>
        /// <param name="maxRecursion">How many levels to search for.</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static List<T> FindRecursiveLogicalChilds<T>(this DependencyObject parent, Func<T, bool> func = null,
                                                            int maxRecursion = 1000) where T : DependencyObject
        {
            if (parent == null) return null;
            var list = new List<T>();

            foreach (var child in LogicalTreeHelper.GetChildren(parent))
            {
                //we need to make sure the logical child is a dependency object
                if (!(child is DependencyObject)) continue;

                //check if the child matches the type we're looking for
                if (child is T)
                {
                    if (func == null || func((T)child)) list.Add((T)child);
                }

                if (maxRecursion < 1) continue;

                var result = FindRecursiveLogicalChilds<T>((DependencyObject)child, func, (maxRecursion - 1));
                if (result != null && result.Count > 0) list.AddRange(result);
            }

            // The result is null, not an empty list, when nothing matches.
            if (list.Count <= 0) return null;
            return list;
        }

        /// <summary>
        /// Evaluates whether "this" object equals or is within a given element.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool EqualsOrInsideElement(this DependencyObject child, Visual element, int maxRecursion = 1000)
        {
            if (child == null) return false;
            if (element == null) return false;

            //the child is the element or one of its descendants
            if (child.FindRecursiveParent<DependencyObject>(x => x == element, maxRecursion, true) != null) return true;

            //the child is not a descendant of the element we want, and is not the element we want
            return false;
        }

        /// <summary>
        /// Gets the size of a given element.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Rect GetBounds(this FrameworkElement element, Visual relativeTo = null)
        {
            try
            {
                if (element.IsDisposed()) return new Rect();

                if (relativeTo == null)
                {
                    // Bounds default to being relative to the logical parent. If that parent is
                    // not a Visual, the cast throws and the empty Rect below is returned.
                    relativeTo = (Visual)element.Parent;
                }

                var size = element.RenderSize;
                if (size.IsEmpty || size.Height <= 0 || size.Width <= 0)
                {
                    size = new Size(element.ActualWidth, element.Height);
                }

                // TransformToVisual throws when the two visuals share no common ancestor. That
                // case also ends in an empty Rect.
                var rect = element.TransformToVisual(relativeTo)
                          .TransformBounds(new Rect(size));

                return rect;
            }
            catch
            {
                return new Rect();
            }
        }

        /// <summary>
        /// Scrolls the target <see cref="ScrollViewer"/> to a value using an animation
        /// </summary>
        /// <param name="element">The target <see cref="ScrollViewer"/></param>
        /// <param name="value">New target</param>
        /// <param name="time">Duration of the animation.</param>
        /// <param name="transition">Method of interpolation</param>
        /// <param name="delay">How long we delay the animation</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static EaseObject ScrollVerticalTo(this ScrollViewer element, double value, double time, PercentHandler transition, double delay = 0)
        {
            if (element == null) return null;
            // Any running ease on the same property is stopped first, so two animations do not
            // drive the offset at once.
            StopEase(element, ScrollViewerUtils.VerticalOffsetProperty);
            return AddEase(element, ScrollViewerUtils.VerticalOffsetProperty, value, time, transition, delay);
        }

        /// <summary>
        /// Scrolls the target <see cref="ScrollViewer"/> to a value using an animation
        /// </summary>
        /// <param name="element">The target <see cref="ScrollViewer"/></param>
        /// <param name="value">New target</param>
        /// <param name="time">Duration of the animation.</param>
        /// <param name="transition">Method of interpolation</param>
        /// <param name="delay">How long we delay the animation</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static EaseObject ScrollHorizontalTo(this ScrollViewer element, double value, double time, PercentHandler transition, double delay = 0)
        {
            if (element == null) return null;
            // Any running ease on the same property is stopped first, so two animations do not
            // drive the offset at once.
            StopEase(element, ScrollViewerUtils.HorizontalOffsetProperty);
            return AddEase(element, ScrollViewerUtils.HorizontalOffsetProperty, value, time, transition, delay);
        }

        /// <summary>
        /// Stops all ongoing easing animations.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ResetScrollAnimations(this ScrollViewer element)
        {
            StopEase(element, ScrollViewerUtils.VerticalOffsetProperty, ScrollViewerUtils.HorizontalOffsetProperty);
            // After stopping, the current real offsets are written back into the animated
            // properties. This way the next ease starts from where the viewer actually is.
            element.SetValue(ScrollViewerUtils.VerticalOffsetProperty, element.VerticalOffset);
            element.SetValue(ScrollViewerUtils.HorizontalOffsetProperty, element.HorizontalOffset);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool IsInElement(this InputEventArgs e, Visual element)
        {
            if (element == null) return false;

            var source = e.OriginalSource as Visual;
            if (source == null) return false;
            // OriginalSource is the deepest element that was hit. IsDescendantOf follows the
            // visual tree only, so content reached only through the logical tree returns false.
            if (source != element && source.IsDescendantOf(element) == false) return false;

            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool IsInside<T>(this InputEventArgs e)
        {
            var source = e.OriginalSource as DependencyObject;

            if (source != null)
            {
                // The search starts at the parent, so a source that is itself of type T counts
                // only when an ancestor is also of type T.
                var parent = source.FindRecursiveParent<DependencyObject>((x) => x is T);
                if (parent != null) return true;
            }

            return false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool IsInside<T>(this InputEventArgs e, params string[] names) where T : FrameworkElement
        {
            // With no names given, the method always returns false.
            if (names == null || names.Length == 0) return false;

            var source = e.OriginalSource as DependencyObject;

            if (source != null)
            {
                // Only the nearest ancestor of type T is checked against the names. An outer T
                // with a matching name is not considered.
                var parent = source.FindRecursiveParent<DependencyObject>((x) => x is T) as T;
                if (parent != null && !string.IsNullOrEmpty(parent.Name) && names.Contains(parent.Name)) return true;
            }

            return false;
        }
    }
}
