// Stand-in for Artefact.Animation's easing curves (the library is not served): each maps the elapsed part of an
// ease (0 to 1) to the part of the change that is shown.
using System;

namespace Artefact.Animation
{
    public delegate double PercentHandler(double percent);

    public static class AnimationTransitions
    {
        internal static double Linear(double percent) => percent;

        public static double SineEaseIn(double percent) => 1 - Math.Cos(percent * Math.PI / 2);

        public static double SineEaseOut(double percent) => Math.Sin(percent * Math.PI / 2);

        public static double SineEaseInOut(double percent) => (1 - Math.Cos(percent * Math.PI)) / 2;

        /// <summary>Reaches the end, then rebounds from it three times with falling heights.</summary>
        public static double BounceEaseOut(double percent)
        {
            const double scale = 7.5625, step = 2.75;
            if (percent < 1 / step)
                return scale * percent * percent;
            if (percent < 2 / step)
                return scale * (percent -= 1.5 / step) * percent + 0.75;
            if (percent < 2.5 / step)
                return scale * (percent -= 2.25 / step) * percent + 0.9375;
            return scale * (percent -= 2.625 / step) * percent + 0.984375;
        }
    }

    /// <summary>The easing modes that <see cref="ArtefactAnimatorExtensions.Ease"/> takes.</summary>
    public static class EasingFunctionBase
    {
        [Flags]
        public enum EasingMode
        {
            EaseIn = 1,
            EaseOut = 2,
            EaseInOut = EaseIn | EaseOut,
            // Values move along a straight line between start and end; the In/Out flags shape only the timing.
            LinearInterpolation = 4
        }

        internal static PercentHandler Transition(EasingMode mode)
        {
            switch (mode & EasingMode.EaseInOut)
            {
                case EasingMode.EaseIn: return AnimationTransitions.SineEaseIn;
                case EasingMode.EaseOut: return AnimationTransitions.SineEaseOut;
                case EasingMode.EaseInOut: return AnimationTransitions.SineEaseInOut;
                default: return AnimationTransitions.Linear;
            }
        }
    }
}
