// Part of the Artefact.Animation stand-in (the library is not served): properties a program registers by name, with
// how to read them and how to set them part of the way between a start and an end value. An ease of a public
// property under a registered name (ArtefactAnimator.AddEase(target, name, ...)) moves it through these.
using System;
using System.Collections.Generic;
using System.Windows;

namespace Artefact.Animation
{
    /// <summary>The values of one ease of a registered property: where it starts and where it ends.</summary>
    public class GetterSetterData
    {
        public object ValueStart { get; set; }

        public object ValueEnd { get; set; }
    }

    /// <summary>Reads a registered property of a target, and sets it part of the way (0 to 1) from start to end.</summary>
    public class GetterSetter
    {
        public Func<object, GetterSetterData, object> Getter { get; set; }

        public Action<object, GetterSetterData, double> Setter { get; set; }
    }

    public static class AnimationTypes
    {
        /// <summary>The registered properties, by name.</summary>
        public static Dictionary<string, GetterSetter> GetterSetterHash { get; } = new Dictionary<string, GetterSetter>();

        public static void RegisterGetterSetter(string name, GetterSetter getterSetter) => GetterSetterHash[name] = getterSetter;
    }

    public static class EaseHelper
    {
        /// <summary>The point part of the way (percent, 0 to 1) from start to end.</summary>
        public static Point EaseValue(Point start, Point end, double percent) =>
            new Point(start.X + (end.X - start.X) * percent, start.Y + (end.Y - start.Y) * percent);
    }
}
