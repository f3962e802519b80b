// Stand-in for Artefact.Animation's element extensions (the library is not served). The transform eases work on a
// "normalized" RenderTransform: a TransformGroup that ends in a ScaleTransform, a RotateTransform and a
// TranslateTransform, after any transform the element already had. Without time (or with time 0 and no delay) a
// call sets the value at once.
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace Artefact.Animation
{
    public static class ArtefactAnimatorExtensions
    {
        /// <summary>Gives the element a normalized RenderTransform, keeping the one it had, and returns it.</summary>
        public static TransformGroup NormalizeTransformGroup(this UIElement element)
        {
            if (element.RenderTransform is TransformGroup normalized && IsNormalized(normalized))
                return normalized;
            var group = new TransformGroup();
            var current = element.RenderTransform;
            if (current != null && !current.Value.IsIdentity)
                group.Children.Add(current);
            group.Children.Add(new ScaleTransform());
            group.Children.Add(new RotateTransform());
            group.Children.Add(new TranslateTransform());
            element.RenderTransform = group;
            return group;
        }

        /// <summary>The ScaleTransform, RotateTransform or TranslateTransform of the normalized RenderTransform.</summary>
        public static T GetNormalizedTransform<T>(this UIElement element) where T : Transform =>
            element.NormalizeTransformGroup().Children.OfType<T>().LastOrDefault();

        public static EaseObject OffsetTo(this UIElement element, double x, double y, double time = 0,
            PercentHandler transition = null, double delay = 0)
        {
            var translate = element.GetNormalizedTransform<TranslateTransform>();
            return Start(element, time, transition, delay,
                Track("offset", translate, TranslateTransform.XProperty, x),
                Track("offset", translate, TranslateTransform.YProperty, y));
        }

        public static EaseObject ScaleTo(this UIElement element, double scaleX, double scaleY, double time = 0,
            PercentHandler transition = null, double delay = 0)
        {
            var scale = element.GetNormalizedTransform<ScaleTransform>();
            return Start(element, time, transition, delay,
                Track("scale", scale, ScaleTransform.ScaleXProperty, scaleX),
                Track("scale", scale, ScaleTransform.ScaleYProperty, scaleY));
        }

        public static EaseObject RotateTo(this UIElement element, double angle, double time = 0,
            PercentHandler transition = null, double delay = 0) =>
            Start(element, time, transition, delay,
                Track("rotate", element.GetNormalizedTransform<RotateTransform>(), RotateTransform.AngleProperty, angle));

        /// <summary>Eases Opacity only.</summary>
        public static EaseObject AlphaTo(this UIElement element, double alpha, double time = 0,
            PercentHandler transition = null, double delay = 0) =>
            Start(element, time, transition, delay, Track("alpha", element, UIElement.OpacityProperty, alpha));

        /// <summary>Eases Opacity; the element is Visible while it shows and Hidden once it reaches 0.</summary>
        public static EaseObject AutoAlphaTo(this UIElement element, double alpha, double time = 0,
            PercentHandler transition = null, double delay = 0) =>
            Start(element, time, transition, delay, AutoAlphaTrack("autoalpha", element, alpha, Visibility.Hidden));

        /// <summary>As <see cref="AutoAlphaTo"/>, but the element is Collapsed at 0, so it takes no room.</summary>
        public static EaseObject AutoAlphaCollapsedTo(this UIElement element, double alpha, double time = 0,
            PercentHandler transition = null, double delay = 0) =>
            Start(element, time, transition, delay, AutoAlphaTrack("autoalphacollapsed", element, alpha, Visibility.Collapsed));

        /// <summary>Eases Width, from ActualWidth when Width is automatic.</summary>
        public static EaseObject WidthTo(this FrameworkElement element, double width, double time = 0,
            PercentHandler transition = null, double delay = 0) =>
            Start(element, time, transition, delay, new EaseTrack("width",
                () => double.IsNaN(element.Width) ? element.ActualWidth : element.Width, v => element.Width = (double)v, width));

        /// <summary>Eases Height, from ActualHeight when Height is automatic.</summary>
        public static EaseObject HeightTo(this FrameworkElement element, double height, double time = 0,
            PercentHandler transition = null, double delay = 0) =>
            Start(element, time, transition, delay, new EaseTrack("height",
                () => double.IsNaN(element.Height) ? element.ActualHeight : element.Height, v => element.Height = (double)v, height));

        /// <summary>Sets property to from, then eases it to to with the curve that mode names.</summary>
        public static EaseObject Ease(this DependencyObject target, DependencyProperty property, double from, double to,
            double time, EasingFunctionBase.EasingMode mode, EaseObjectHandler onComplete = null, EaseObjectHandler onStopped = null)
        {
            target.SetValue(property, from);
            var ease = ArtefactAnimator.AddEase(target, property, to, time, EasingFunctionBase.Transition(mode));
            if (onStopped != null)
                ease.Stopped += onStopped;
            return ease.OnComplete(onComplete);
        }

        public static EaseObject OnBegin(this EaseObject ease, EaseObjectHandler handler)
        {
            if (ease != null)
                ease.Begin += handler;
            return ease;
        }

        public static EaseObject OnUpdate(this EaseObject ease, EaseObjectHandler handler)
        {
            if (ease != null)
                ease.Update += handler;
            return ease;
        }

        public static EaseObject OnComplete(this EaseObject ease, EaseObjectHandler handler)
        {
            if (ease != null)
                ease.Complete += handler;
            return ease;
        }

        private static bool IsNormalized(TransformGroup group)
        {
            var n = group.Children.Count;
            return n >= 3 && group.Children[n - 3] is ScaleTransform && group.Children[n - 2] is RotateTransform
                && group.Children[n - 1] is TranslateTransform;
        }

        private static EaseTrack Track(string key, DependencyObject target, DependencyProperty property, double value) =>
            new EaseTrack(key, () => target.GetValue(property), v => target.SetValue(property, v), value);

        private static EaseTrack AutoAlphaTrack(string key, UIElement element, double alpha, Visibility hidden) =>
            new EaseTrack(key, () => element.Opacity, v =>
            {
                element.Opacity = (double)v;
                element.Visibility = (double)v > 0 || alpha > 0 ? Visibility.Visible : hidden;
            }, alpha);

        private static EaseObject Start(UIElement element, double time, PercentHandler transition, double delay,
            params EaseTrack[] tracks) =>
            ArtefactAnimator.Start(element, tracks, time, transition, delay);
    }
}
