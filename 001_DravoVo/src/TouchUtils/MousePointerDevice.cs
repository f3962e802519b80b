/*
 * Turns left-button mouse input on registered WPF elements into a single pointer contact whose
 * device id is -1. RegisterEvents waits until the element is loaded, hooks mouse-down on the
 * element and mouse-up and move on its window, and stores an unhook action in a static dictionary
 * keyed by the element's unique id. A press creates a fresh device and raises pointer down, moves
 * raise pointer move, and the release raises pointer up and clears the device. All registered
 * elements share one static device field, so one contact exists at a time. Size, type, pressure,
 * eraser state and raw data come from the handler's current primary in-contact pointer args when
 * present, otherwise from mouse defaults.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using DravoVo.Utils;

namespace DravoVo.TouchUtils
{
    /// <summary>
    /// Mouse pointer device class.
    /// </summary>
    public partial class MousePointerDevice : PointerDeviceBase
    {
        /// <summary>
        /// Maps each registered element's unique id to the action that detaches its handlers,
        /// shared across all registered elements.
        /// </summary>
        private static Dictionary<Guid, Delegate> data;
        /// <summary>
        /// The active contact, or null when no left-button press is in progress.
        /// </summary>
        private static MousePointerDevice device = null;

        private readonly Window window;
        private readonly bool isPrimary = false;

        /// <summary>
        /// The mouse contact takes a device id that no pointer (0 and up) uses.
        /// </summary>
        private MousePointerDevice(Window window) : base(-1)
        {
            this.window = window;
        }

        #region Public Properties

        /// <inheritdoc />
        public override Size PointerSize => PointerHandler.CurrentPrimaryInContactPointerEventArgs?.Size ?? new Size(1, 1);

        /// <inheritdoc />
        public override PointerType PointerType =>
            (PointerHandler.CurrentPrimaryInContactPointerEventArgs as PointerEventArgs)?.PointerType ?? PointerType.Mouse;

        /// <inheritdoc />
        public override float PressureFactor =>
            ((PointerHandler.CurrentPrimaryInContactPointerEventArgs as PointerEventArgs)?.PressureFactor).GetValueOrDefault(0.5f);

        /// <inheritdoc />
        public override bool IsEraser =>
            ((PointerHandler.CurrentPrimaryInContactPointerEventArgs as PointerEventArgs)?.IsEraser).GetValueOrDefault();

        /// <inheritdoc />
        public override bool IsPrimary => isPrimary;

        /// <inheritdoc />
        public override object RawData =>
            (PointerHandler.CurrentPrimaryInContactPointerEventArgs as PointerEventArgs)?.RawData ?? 0;

        #endregion

        #region Public Methods

        /// <summary>
        /// Registers a framework element for the device.
        /// </summary>
        /// <param name="element">The framework element.</param>
        public static void RegisterEvents(FrameworkElement element)
        {
            // Before loading, the element may not belong to a window yet, so registration is
            // deferred to Loaded; that subscription is never removed, so each later load registers
            // again.
            if (element.IsLoaded) l1();
            else element.Loaded += (s, e) => RegisterEvents(element);

            void l1()
            {
                var window = element is Window window0 ? window0 : Window.GetWindow(element);

                if (window == null) return;

                Guid key = ControlUtils.GetUniqueID(element);
                // An element without an id gets a new one; an element already registered is
                // unhooked first, so its handlers are not doubled and data.Add below does not
                // throw on a duplicate key.
                if (Converter.IsEmpty(key))
                {
                    key = Guid.NewGuid();
                    ControlUtils.SetUniqueID(element, key);
                }
                else if (data.ContainsKey(key))
                {
                    data[key].DynamicInvoke();
                    data.Remove(key);
                }

                element.PreviewMouseLeftButtonDown += PreviewMouseDown;
                window.PreviewMouseLeftButtonUp += PreviewMouseUp;
                window.PreviewMouseMove += PreviewMouseMove;

                // Captures this element, window and key so exactly these handlers are removed
                // later.
                var unregisterEvents = new Action(() =>
                {   
                    element.PreviewMouseLeftButtonDown -= PreviewMouseDown;
                    window.PreviewMouseLeftButtonUp -= PreviewMouseUp;
                    window.PreviewMouseMove -= PreviewMouseMove;
                    data.Remove(key);
                });

                // Unloading detaches the handlers and removes the entry, so the next registration
                // of the same element starts fresh.
                element.Unloaded += (s, e) =>
                {
                    unregisterEvents?.Invoke();
                };

                data.Add(key, unregisterEvents);
            }
        }

        /// <summary>
        /// Unregisters a framework element from the device.
        /// </summary>
        /// <param name="element">The framework element.</param>
        public static void UnregisterEvents(FrameworkElement element)
        {
            // Does nothing when the element has no id or is not registered.
            Guid key = ControlUtils.GetUniqueID(element);

            if (!Converter.IsEmpty(key))
            {
                if (data.ContainsKey(key))
                {
                    if (data[key] != null) data[key].DynamicInvoke();
                    data.Remove(key);
                }
            }
        }

        #endregion

        #region Private Methods

        static MousePointerDevice()
        {
            data = new Dictionary<Guid, Delegate>();
            device = null;
        }

        private static void PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Only presses without a stylus device start a contact; stylus-promoted presses are
            // just marked handled.
            if (e.StylusDevice == null)
            {
                // A leftover contact, such as one whose release was missed, is ended before the
                // new one starts.
                if (device != null)
                {
                    device.RaisePointerUp();
                    device = null;
                }

                Window window = Window.GetWindow(e.OriginalSource as DependencyObject);

                if (window == null) return;

                // Capturing on the window keeps moves and the release reaching the window handlers
                // even when the pointer leaves it.
                window.CaptureMouse();
                PresentationSource source = PresentationSource.FromVisual(window);

                device = new MousePointerDevice(window);

                // The position is relative to the window, the same reference the move handler
                // uses.
                device.RaisePointerDown(source, e.GetPosition(window));
            }

            e.Handled = true;
        }

        private static void PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            // Releases with no active contact are left unhandled and capture is not touched.
            if (device != null)
            {
                if (e.StylusDevice == null)
                {
                    device.RaisePointerUp();
                    device = null;
                }

                (sender as Window).ReleaseMouseCapture();
                e.Handled = true;
            }
        }

        private static void PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (device != null)
            {
                if (e.StylusDevice == null)
                {
                    // Positions are taken relative to the window stored at press time.
                    device.RaisePointerMove(e.GetPosition(device.window));
                }

                e.Handled = true;
            }
        }

        #endregion
    }
}
