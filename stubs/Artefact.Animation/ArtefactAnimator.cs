// Stand-in for Artefact.Animation's ArtefactAnimator (the library is not served): starts and stops eases. Running
// eases are moved on each WPF frame (CompositionTarget.Rendering) of the thread that started them.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace Artefact.Animation
{
    public static class ArtefactAnimator
    {
        private static readonly Stopwatch Clock = Stopwatch.StartNew();

        [ThreadStatic]
        private static List<EaseObject> running;

        [ThreadStatic]
        private static bool rendering;

        internal static double Now => Clock.Elapsed.TotalSeconds;

        private static List<EaseObject> Running => running ?? (running = new List<EaseObject>());

        /// <summary>Eases a DependencyProperty of target to value over time seconds, after delay seconds.</summary>
        public static EaseObject AddEase(DependencyObject target, DependencyProperty property, object value, double time,
            PercentHandler transition = null, double delay = 0) =>
            Start(target, new[] { EaseTrack.For(target, property, value) }, time, transition, delay);

        /// <summary>Eases the public property of target that is named (in any case) to value.</summary>
        public static EaseObject AddEase(object target, string property, object value, double time,
            PercentHandler transition = null, double delay = 0) =>
            Start(target, new[] { EaseTrack.For(target, property, value) }, time, transition, delay);

        /// <summary>Eases several properties (DependencyProperty or name) together, each to the value at its index.</summary>
        public static EaseObject AddEase(object target, object[] properties, object[] values, double time,
            PercentHandler transition = null, double delay = 0) =>
            Start(target, properties.Select((property, i) => EaseTrack.For(target, property, values[i])).ToArray(), time, transition, delay);

        /// <summary>
        /// Stops target's eases that drive any of the given properties (a DependencyProperty, a property name or an
        /// extension's name such as "autoalpha"), or all of target's eases when none is given.
        /// </summary>
        public static void StopEase(object target, params object[] properties)
        {
            Func<object, bool> isKey = null;
            if (properties != null && properties.Length > 0)
                isKey = key => properties.Any(p => EaseTrack.SameKey(p, key));
            foreach (var ease in Running.Where(e => e.Drives(target, isKey)).ToList())
                Stop(ease);
        }

        internal static EaseObject Start(object target, EaseTrack[] tracks, double time, PercentHandler transition, double delay)
        {
            var ease = new EaseObject(target, tracks, time, delay, transition);
            Running.Add(ease);
            // Without time or delay the end values are set at once; Complete follows on the next frame, so that
            // handlers added after this call still hear it.
            if (time <= 0 && delay <= 0)
                ease.Advance(Now);
            if (!rendering)
            {
                rendering = true;
                CompositionTarget.Rendering += OnRendering;
            }
            return ease;
        }

        internal static void Stop(EaseObject ease)
        {
            if (Running.Remove(ease))
                ease.RaiseStopped();
        }

        /// <summary>An ease that begins takes over its values from the eases already moving them.</summary>
        internal static void StopOthers(EaseObject ease)
        {
            foreach (var other in Running.Where(o => o != ease && o.HasBegun && !o.IsFinished && o.SharesKeyWith(ease)).ToList())
                Stop(other);
        }

        private static void OnRendering(object sender, EventArgs e)
        {
            var now = Now;
            foreach (var ease in Running.ToArray())
            {
                // An earlier ease's handler may have stopped this one during this frame.
                if (!Running.Contains(ease))
                    continue;
                if (ease.IsFinished || ease.Advance(now))
                {
                    Running.Remove(ease);
                    ease.RaiseComplete();
                }
            }
            if (Running.Count == 0)
            {
                rendering = false;
                CompositionTarget.Rendering -= OnRendering;
            }
        }
    }
}
