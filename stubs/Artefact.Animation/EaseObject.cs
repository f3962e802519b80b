// Stand-in for Artefact.Animation's EaseObject (the library is not served): one running ease of one or more values
// of a target, with the events that 001_DravoVo listens to.
using System;
using System.Linq;

namespace Artefact.Animation
{
    public delegate void EaseObjectHandler(EaseObject easeObject, double percent);

    public class EaseObject
    {
        private readonly EaseTrack[] tracks;
        private readonly double time;
        private readonly double startsAt;
        private readonly PercentHandler transition;
        private double beganAt;

        internal EaseObject(object target, EaseTrack[] tracks, double time, double delay, PercentHandler transition)
        {
            Target = target;
            this.tracks = tracks;
            this.time = time;
            this.transition = transition ?? AnimationTransitions.Linear;
            startsAt = ArtefactAnimator.Now + Math.Max(0, delay);
        }

        public object Target { get; }

        internal bool HasBegun { get; private set; }

        internal bool IsFinished { get; private set; }

        internal double Percent { get; private set; }

        /// <summary>Raised when the delay is over and the values start to move.</summary>
        public event EaseObjectHandler Begin;

        /// <summary>Raised after each frame's values are set.</summary>
        public event EaseObjectHandler Update;

        /// <summary>Raised once the end values are set; an ease that is stopped first raises <see cref="Stopped"/> instead.</summary>
        public event EaseObjectHandler Complete;

        public event EaseObjectHandler Stopped;

        /// <summary>Stops the ease where it is, raising <see cref="Stopped"/>; a finished ease is left alone.</summary>
        public void Stop() => ArtefactAnimator.Stop(this);

        internal bool Drives(object target, Func<object, bool> isKey) =>
            ReferenceEquals(Target, target) && (isKey == null || tracks.Any(t => isKey(t.Key)));

        /// <summary>Moves the values to the given moment; returns true once the end values are set.</summary>
        internal bool Advance(double now)
        {
            if (!HasBegun)
            {
                if (now < startsAt)
                    return false;
                HasBegun = true;
                beganAt = now;
                ArtefactAnimator.StopOthers(this);
                foreach (var track in tracks)
                    track.Begin();
                Begin?.Invoke(this, 0);
            }
            Percent = time > 0 ? Math.Min(1, (now - beganAt) / time) : 1;
            var shown = Percent < 1 ? transition(Percent) : 1;
            foreach (var track in tracks)
                track.Show(shown);
            Update?.Invoke(this, Percent);
            return IsFinished = Percent >= 1;
        }

        internal void RaiseComplete() => Complete?.Invoke(this, 1);

        internal void RaiseStopped() => Stopped?.Invoke(this, Percent);

        internal bool SharesKeyWith(EaseObject other) =>
            ReferenceEquals(Target, other.Target) && tracks.Any(t => other.tracks.Any(o => EaseTrack.SameKey(t.Key, o.Key)));
    }
}
