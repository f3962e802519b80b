using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media.Animation;

namespace DravoVo
{
    /// <summary>
    /// Animates a double dependency property of an animatable object (a transform, a brush...)
    /// named by its CLR name, e.g. the flash of a screenshot flying to the pages button.
    /// </summary>
    public static class Animation
    {
        public static AnimationClock StartPropertyAnimation(Animatable target, double from, double to, string propertyName, TimeSpan duration)
        {
            var property = DependencyPropertyDescriptor.FromName(propertyName, target.GetType(), target.GetType())?.DependencyProperty;
            if (property == null) return null;
            var clock = new DoubleAnimation(from, to, new Duration(duration)).CreateClock();
            target.ApplyAnimationClock(property, clock);
            return clock;
        }
    }
}
