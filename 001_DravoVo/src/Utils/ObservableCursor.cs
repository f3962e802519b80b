/*
 * Keeps a cursor position in two forms, a raw Point and a NormalizedPoint, plus an FPS value, and
 * raises a property-change notification only when a value actually changes. NormalizedPoint also
 * raises its own NormalizedPointChanged event after its notification. MoveToNormalizedPoint either
 * assigns the point at once or hands it to the Artefact animator, which drives the property
 * through a getter and setter that the static constructor registers under the name
 * "NormalizedPoint".
 */
using Artefact.Animation;
using System;
using System.Windows;

namespace DravoVo.Utils
{

    public abstract class ObservableCursor : ObservableObject
    {
        private Point _point;
        public Point Point
        {
            get { return _point; }
            set
            {
                // Point is compared by X and Y value, so assigning the same coordinates raises no
                // notification.
                if (Equals(_point, value))
                    return;

                _point = value;

                OnPropertyChanged("Point");
            }
        }

        public event EventHandler<EventArgs> NormalizedPointChanged;
        private Point _normalizedPoint;
        public Point NormalizedPoint
        {
            get { return _normalizedPoint; }
            set
            {
                if (Equals(_normalizedPoint, value))
                    return;

                _normalizedPoint = value;
                OnPropertyChanged("NormalizedPoint");

                if (NormalizedPointChanged != null)
                    NormalizedPointChanged(this, EventArgs.Empty);
            }
        }

        public void MoveToNormalizedPoint(Point point, double time = 0)
        {
            // A nonzero time eases from the current point to the target with a sine in-out curve;
            // a time of 0 assigns it immediately.
            if (time != 0)
                Artefact.Animation.ArtefactAnimator.AddEase(this, "NormalizedPoint", point, time, AnimationTransitions.SineEaseInOut);
            else
                NormalizedPoint = point;
        }

        static ObservableCursor()
        {
            // The registry is keyed only by the property name, so registration is skipped if that
            // key is already present.
            if (AnimationTypes.GetterSetterHash.ContainsKey("NormalizedPoint"))
                return;

            var getterSetter = new GetterSetter();
            getterSetter.Getter = (o, gsData) => ((ObservableCursor)o).NormalizedPoint;
            // The setter assigns through the property, so each animation step raises both the
            // notification and NormalizedPointChanged.
            getterSetter.Setter = (o, gsData, percentace) => ((ObservableCursor)o).NormalizedPoint = EaseHelper.EaseValue((Point)gsData.ValueStart, (Point)gsData.ValueEnd, percentace);
            AnimationTypes.RegisterGetterSetter("NormalizedPoint", getterSetter);
        }

        private int _fps;
        public int FPS
        {
            get { return _fps; }
            set
            {
                if (_fps == value)
                    return;

                _fps = value;
                OnPropertyChanged("FPS");
            }
        }
    }
}
