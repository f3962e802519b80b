/*
 * Extension helpers for WPF pointer input: they identify mouse and touch devices, find where an
 * input event sits in a chosen visual's coordinates, and hit-test that point against the visual
 * tree. Manipulation events expose no device list, so GetManipulatorDevices reads private fields
 * by reflection, and GetPosition and IsOverElement use it for manipulation types they don't handle
 * directly. CanStartDrag judges from the event source's ancestors whether a press may move the
 * window. MakeDragging wires that judgement into press, move and release handlers that share
 * captured state. Two awaitable helpers wait for an element to load or for item containers to be
 * generated.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Runtime.CompilerServices;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Collections.Generic;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using System.Reflection;
using System.Collections;
using System.Windows.Threading;

namespace DravoVo.Utils
{
    public static partial class ControlExtensions
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetDeviceId(this InputDevice input)
        {
            if (input is MouseDevice)
                return "device0";
            if (input is TouchDevice)
                return $"device{((TouchDevice)input).Id}";
            return null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int GetId(this InputDevice input)
        {
            if (input is MouseDevice)
                return 0;
            if (input is TouchDevice)
                return ((TouchDevice)input).Id;
            return 0;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Point GetPosition(this InputDevice inputDevice, IInputElement relativeTo)
        {
            if (inputDevice is TouchDevice touchDevice)
                return touchDevice.GetTouchPoint(relativeTo).Position;
            else
                return Mouse.GetPosition(relativeTo);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Point GetPosition(this InputEventArgs e, Visual relativeTo)
        {
            if (e != null)
            {
                if (e is MouseEventArgs)
                {
                    // The cast throws if a MouseEventArgs carries a device that is not a
                    // MouseDevice.
                    var mouse = (MouseDevice)((MouseEventArgs)e).Device;
                    return mouse.GetPosition(relativeTo as IInputElement);
                }

                if (e is TouchEventArgs)
                {
                    var touch = ((TouchEventArgs)e).GetTouchPoint(relativeTo as IInputElement);
                    return touch.Position;
                }

                if (e is ManipulationStartedEventArgs)
                {
                    var args = (ManipulationStartedEventArgs)e;

                    FrameworkElement element = args.ManipulationContainer as FrameworkElement;

                    if (element != null)
                        return element.TransformToVisual(relativeTo).Transform(args.ManipulationOrigin);
                }
                else if (e is ManipulationInertiaStartingEventArgs)
                {
                    var args = (ManipulationInertiaStartingEventArgs)e;

                    FrameworkElement element = args.ManipulationContainer as FrameworkElement;

                    if (element != null)
                        return element.TransformToVisual(relativeTo).Transform(args.ManipulationOrigin);
                }
                else if (e is ManipulationDeltaEventArgs)
                {
                    var args = (ManipulationDeltaEventArgs)e;

                    FrameworkElement element = args.ManipulationContainer as FrameworkElement;

                    if (element != null)
                        return element.TransformToVisual(relativeTo).Transform(args.ManipulationOrigin);
                }
                else if (e is ManipulationCompletedEventArgs)
                {
                    var args = (ManipulationCompletedEventArgs)e;

                    FrameworkElement element = args.ManipulationContainer as FrameworkElement;

                    if (element != null)
                        return element.TransformToVisual(relativeTo).Transform(args.ManipulationOrigin);
                }
                else if (e.GetType().Name.StartsWith("Manipulation"))
                {
                    if (relativeTo is IInputElement relativeToElement)
                    {
                        var devices = e.GetManipulatorDevices();

                        if (devices != null)
                        {
                            if (devices.Length > 0)
                                return devices[0].GetPosition(relativeToElement);
                        }
                    }
                }
            }

            return new Point();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static InputDevice[] GetManipulatorDevices(this InputEventArgs e)
        {
            var devices2 = new List<InputDevice>();

            var manipulatorsField = e.Device.GetType().GetField("_manipulators", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.IgnoreCase | BindingFlags.Instance);

            if (manipulatorsField != null)
            {
                if (manipulatorsField.GetValue(e.Device) is IList list)
                {
                    if (list != null)
                    {
                        if (list.Count > 0)
                        {
                            InputDevice device = list[0] as InputDevice;

                            if (device != null)
                                devices2.Add(device);
                        }
                    }
                }
            }

            // The removed manipulator is added after the list entry. On a completion event this
            // lets the lifted finger still give a position.
            var removedManipulatorField = e.Device.GetType().GetField("_removedManipulator", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.IgnoreCase | BindingFlags.Instance);

            if (removedManipulatorField != null)
            {
                var removed = removedManipulatorField.GetValue(e.Device) as InputDevice;

                if (removed != null)
                    devices2.Add(removed);
            }

            return devices2.ToArray();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static List<InputDevice> GetActiveInputDevices(this DependencyObject element)
        {
            List<InputDevice> devices = new List<InputDevice>(element.GetInputDevicesOver());

            if(devices != null)
            {
                bool leftPressed = devices.Any(c => c is MouseDevice && ((MouseDevice)c).LeftButton == MouseButtonState.Pressed);

                for (int i = devices.Count - 1; i >= 0; i--)
                {
                    if (devices[i] is MouseDevice)
                    {
                        // A mouse is kept only while its left button is pressed.
                        if (leftPressed && ((MouseDevice)devices[i]).LeftButton == MouseButtonState.Pressed)
                            continue;

                        devices.RemoveAt(i);
                        continue;
                    }
                }
            }

            return devices;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static IEnumerable<InputDevice> GetInputDevicesOver(this DependencyObject element)
        {
            if (IsMouseOver(element))
                yield return Mouse.PrimaryDevice;

            foreach (TouchDevice device in GetTouchesOver(element))
                yield return device;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool IsScrollable(this ScrollViewer scrollViewer)
        {
            if (scrollViewer.ExtentHeight > scrollViewer.ViewportHeight)
                return true;

            if (scrollViewer.ExtentWidth > scrollViewer.ActualWidth)
                return true;

            return false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool IsMouseOver(DependencyObject element)
        {
            if (element is UIElement)
                return ((UIElement)element).IsMouseOver;
            else if (element is UIElement3D)
                return ((UIElement3D)element).IsMouseOver;
            else if (element is ContentElement)
                return ((ContentElement)element).IsMouseOver;

            return false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static IEnumerable<TouchDevice> GetTouchesOver(DependencyObject element)
        {
            if (element is UIElement)
                return ((UIElement)element).TouchesOver;
            else if (element is UIElement3D)
                return ((UIElement3D)element).TouchesOver;
            else if (element is ContentElement)
                return ((ContentElement)element).TouchesOver;

            return Enumerable.Empty<TouchDevice>();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void MakeDragging(this Window window, Func<MouseButtonEventArgs, bool?> cancelDown = null)
        {
            bool allowDrag = false;
            bool isInDrag = false;
            Point startPosition = new Point();

            window.PreviewMouseLeftButtonDown += (sender, e) =>
            {
                if (cancelDown != null)
                {
                    var canceled = cancelDown(e);

                    if (canceled != null)
                    {
                        if (canceled.Value == true)
                            return;
                    }
                }

                // CanStartDrag decides from the ancestors of the press target. Controls such as
                // scrollable viewers and drag-out list boxes thus keep their own mouse handling.
                allowDrag = e.CanStartDrag();
                // The start point is taken in window coordinates so later moves measure distance
                // in the same space.
                startPosition = e.GetWindowPosition(window);
            };

            window.PreviewMouseMove += (sender, e) =>
            {
                // DragMove runs a modal move loop until the button is released. That is why it is
                // started only on a move after the drag threshold was crossed. The loop takes the
                // release itself, so the up handler below never sees it and the drag is ended here.
                if (isInDrag)
                {
                    window.DragMove();
                    allowDrag = false;
                    isInDrag = false;
                }

                // A move arms the drag and the next move starts it. Arming waits until GetSize of
                // the offset from the press point reaches 5, so small jitter during a click never
                // moves the window.
                if (allowDrag && e.LeftButton == MouseButtonState.Pressed)
                {
                    var currentPosition = e.GetWindowPosition(window);

                    if (!isInDrag)
                    {
                        var offset = currentPosition - startPosition;

                        var size = offset.GetSize();

                        if (size >= 5)
                            isInDrag = true;
                    }
                }
            };

            window.PreviewMouseLeftButtonUp += (sender, e) =>
            {
                // Clears the state when a release reaches the window without a drag having
                // started, so the next move does nothing.
                allowDrag = false;
                isInDrag = false;
            };

            window.Unloaded += (sender, e) =>
            {
                window.PreviewMouseLeftButtonDown -= (sender2, e2) => { };
                window.PreviewMouseLeftButtonUp -= (sender2, e2) => { };
                window.PreviewMouseMove -= (sender2, e2) => { };
            };
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool CanStartDrag(this InputEventArgs eventArgs, bool excludeScroll = false)
        {
            var sender = eventArgs.OriginalSource as DependencyObject;

            if (sender != null)
                return sender.CanStartDrag(excludeScroll);

            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool CanStartDrag(this DependencyObject element, bool excludeScroll = false)
        {
            if (element != null)
            {
                FrameworkElement parent;

                if (!excludeScroll)
                {
                    var listBox = element.FindRecursiveParent<ListBoxEx>();

                    if (listBox != null)
                    {
                        if (listBox.IsDragOutEnabled)
                            return false;
                    }

                    var viewer = element.FindRecursiveParent<ScrollViewerEx>();

                    if (viewer != null)
                    {
                        if (viewer.IsScrollable())
                            return false;
                    }
                }

                {
                    parent = element.FindRecursiveParent<FrameworkElement>((c) => c is Window || c is ButtonEx);

                    if (parent != null)
                    {
                        if (parent is ButtonEx)
                            return true;

                        return false;
                    }
                }
            }

            return true;
        }


        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool IsButtonOrDraggableControl(this DependencyObject element)
        {
            if (element == null)
                return false;

            // True when the search for a ButtonEx or ListBox ancestor returns one.
            var parent = element.FindRecursiveParent<FrameworkElement>((c) => c is ButtonEx || c is ListBox, 100);

            return parent != null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static async Task WaitLoadAsync(this FrameworkElement element)
        {
            // An element that is already loaded raises no Loaded event.
            if (element.IsLoaded)
                return;

            TaskCompletionSource<bool> task = new TaskCompletionSource<bool>();

            RoutedEventHandler onLoad = null;

            onLoad = (sender, e) =>
            {
                task.TrySetResult(true);
                // The handler detaches itself after the first Loaded, so the element keeps no
                // reference to the finished task source.
                element.Loaded -= onLoad;
            };

            element.Loaded += onLoad;

            await task.Task;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool IsOverElement(this InputEventArgs e, Visual element)
        {
            if (element != null)
            {
                if (element is FrameworkElement frameworkElement)
                {
                    if (!frameworkElement.IsLoaded)
                        return false;
                }

                bool isManipulation = e.GetType().Name.StartsWith("Manipulation");

                if (isManipulation && element is IInputElement)
                {
                    var devices = e.GetManipulatorDevices();

                    if (devices != null)
                    {
                        if (devices.Length > 0)
                        {
                            for (int i = 0; i < devices.Length; i++)
                            {
                                var device = devices[i];

                                if (element.IsPointOverElement(device.GetPosition(element as IInputElement)))
                                    return true;
                            }
                        }
                    }

                    return false;
                }
                else
                {
                    return element.IsPointOverElement(e.GetPosition(element));
                }
            }
            else
                return false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static async Task WaitContainersGeneratedAsync(this ItemsControl itemsControl, CancellationToken cancel = default(CancellationToken))
        {
            // Containers that are already generated raise no further StatusChanged.
            if (itemsControl.ItemContainerGenerator.Status == System.Windows.Controls.Primitives.GeneratorStatus.ContainersGenerated)
                return;

            TaskCompletionSource<bool> taskContainersGenerated = new TaskCompletionSource<bool>();

            EventHandler statusChanged = null;

            statusChanged = (s, ea2) =>
            {
                try
                {
                    taskContainersGenerated.TrySetResult(true);

                    // Detaching inside the handler keeps a later status change from reaching a
                    // task that is already finished.
                    itemsControl.ItemContainerGenerator.StatusChanged -= statusChanged;
                }
                catch (Exception ex)
                {
                    ex.LogError();
                }
            };

            itemsControl.ItemContainerGenerator.StatusChanged += statusChanged;

            CancellationTokenRegistration reg = cancel.Register(() =>
            {
                taskContainersGenerated.TrySetResult(false);
            });

            await taskContainersGenerated.Task;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool IsPointOverElement(this Visual element, Point pointForElement)
        {
            if (element != null)
            {
                object obj = null;

                VisualTreeHelper.HitTest(element,
                    hitTestCallback =>
                    {
                        // Elements that are transparent, hidden, or smaller than 1×1 are pruned
                        // along with their children. Other visuals, such as the strokes an
                        // InkPresenter draws, are no FrameworkElement and are passed over.
                        if (hitTestCallback is FrameworkElement frameworkElement && (frameworkElement.Opacity == 0 || frameworkElement.Visibility != Visibility.Visible || frameworkElement.RenderSize.Width < 1 || frameworkElement.RenderSize.Height < 1))
                            return HitTestFilterBehavior.ContinueSkipSelfAndChildren;

                        // Each visual and its descendants are tested: skipping every visual's own
                        // content (ContinueSkipSelf) left nothing to hit, so no point was ever over
                        // an element.
                        return HitTestFilterBehavior.Continue;
                    },
                    hitTestResult =>
                    {
                        obj = hitTestResult.VisualHit;

                        return HitTestResultBehavior.Stop;
                    },
                    new PointHitTestParameters(pointForElement));


                return obj != null;
            }

            return false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static double GetDpiFactor(this Window window)
        {
            PresentationSource source = (PresentationSource)PresentationSource.FromVisual(window);

            if (source != null)
            {
                double x = 1;
                Matrix m = source.CompositionTarget.TransformToDevice;
                return x / m.M11;
            }

            return 1;
        }

    }
}
