/*
 * Turns low-level pointer events from each registered window into device objects. The devices are
 * kept in a shared static map keyed by pointer ID for as long as the pointer is down.
 * RegisterEvents wires a PointerHandler to the three static handlers and stores a cleanup delegate
 * per window, which UnregisterEvents or the window's Unloaded event runs. Primary pointers are
 * tracked like the others, but only non-primary pointers raise device events and mark the event
 * handled.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using DravoVo.Utils;

namespace DravoVo.TouchUtils
{
    public partial class NativePointerDevice : PointerDeviceBase
    {
        /// <summary>
        /// Cleanup delegates keyed by window ID; each one detaches its handler, disposes it and
        /// removes its own entry.
        /// </summary>
        private static readonly Dictionary<Guid, Delegate> data = new Dictionary<Guid, Delegate>();
        /// <summary>
        /// Devices currently down, keyed by pointer ID; an entry lives from its first down until
        /// its up.
        /// </summary>
        private static readonly Dictionary<int, NativePointerDevice> downDevices = new Dictionary<int, NativePointerDevice>();
        private readonly bool IsPrimary_backingfield;
        private readonly object RawData_backingfield;
        private readonly bool IsEraser_backingfield;
        private readonly PointerType PointerType_backingfield;
        /// <summary>
        /// Mutable, unlike the fields above, because PointerMove refreshes it on every move.
        /// </summary>
        private Size _PointerSize;
        private float _PressureFactor;

        private NativePointerDevice(PointerEventArgs e) : base(e.PointerID)
        {
            IsPrimary_backingfield = e.IsPrimary;
            RawData_backingfield = e.RawData;
            IsEraser_backingfield = e.IsEraser;
            PointerType_backingfield = e.PointerType;
            _PointerSize = e.Size;
            _PressureFactor = e.PressureFactor;
        }

        public override bool IsPrimary
        {
            get { return IsPrimary_backingfield; }
        }

        public override object RawData
        {
            get { return RawData_backingfield; }
        }

        public override bool IsEraser
        {
            get { return IsEraser_backingfield; }
        }

        public override PointerType PointerType
        {
            get { return PointerType_backingfield; }
        }

        public override Size PointerSize
        {
            get { return _PointerSize; }
        }

        public override float PressureFactor
        {
            get { return _PressureFactor; }
        }

        public static void RegisterEvents(Window window, TouchDeviceType devType = TouchDeviceType.Standard)
        {
            if (window is null) return;
            var key = ControlUtils.GetUniqueID(window);
            var handler = new PointerHandler(window, devType);
            handler.PointerDown += PointerDown;
            handler.PointerMove += PointerMove;
            handler.PointerUp += PointerUp;
            var unloaded = new RoutedEventHandler((sx, ex) => UnregisterEvents(window));
            window.Unloaded += unloaded;
            // Dictionary.Add throws if the same window is registered again before it is
            // unregistered.
            data.Add(key, new Action(() =>
            {
                window.Unloaded -= unloaded;
                handler.PointerDown -= PointerDown;
                handler.PointerMove -= PointerMove;
                handler.PointerUp -= PointerUp;
                handler.Dispose();
                data.Remove(key);
            }));
        }

        public static void UnregisterEvents(Window window)
        {
            var key = ControlUtils.GetUniqueID(window);
            if (Converter.IsEmpty(key)) return;
            if (!data.ContainsKey(key)) return;
            // The delegate already removes the key, so the Remove that follows finds nothing and
            // returns false.
            if (data[key] != null) data[key].DynamicInvoke();
            data.Remove(key);
        }

        private static void PointerDown(object sender, PointerEventArgs e)
        {
            // A repeated down for an ID that is still tracked reuses the existing device instead
            // of replacing it.
            if (!downDevices.TryGetValue(e.PointerID, out NativePointerDevice device))
            {
                device = new NativePointerDevice(e);
                downDevices.Add(e.PointerID, device);
            }

            // Primary pointers are stored so that move and up can find them, but no device event
            // is raised for them.
            if (e.IsPrimary) return;
            device.RaisePointerDown(e.HwndSource, e.Location);
            e.Handled = true;
        }

        private static void PointerMove(object sender, PointerEventArgs e)
        {
            if (!downDevices.TryGetValue(e.PointerID, out NativePointerDevice device)) return;
            if (device is null) return;
            // Size and pressure are updated before the primary check, so primary devices also stay
            // current.
            device._PointerSize = e.Size;
            device._PressureFactor = e.PressureFactor;
            if (e.IsPrimary) return;
            device.RaisePointerMove(e.Location);
            e.Handled = true;
        }

        private static void PointerUp(object sender, PointerEventArgs e)
        {
            // The entry is removed before the primary check, so primary pointers are cleared from
            // the map too.
            if (!Extensions.TryRemove(downDevices, e.PointerID, out NativePointerDevice device)) return;
            if (device is null) return;
            if (e.IsPrimary) return;
            device.RaisePointerUp();
            e.Handled = true;
        }
    }
}
