using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using DravoVo.Utils;

namespace DravoVo.TouchUtils
{
    // This is a custom touch device based on base TouchDevice class.
    public abstract class PointerDeviceBase : TouchDevice
    {
        protected enum EventType
        {
            None,
            TouchDown,
            TouchMove,
            TouchMoveIntermediate,
            TouchUp
        }

        // The is a list of recent point not raised as event.
        private List<Point> intermediateMovePoint;

        // This is the coordinate where the Touch happened. 
        // Can be used to infer touch target element
        private Point lastEventPosition;

        // The last event time. This allows the calculation of whether an event should be coalesced.
        private DateTime lastEventTime;

        // track the last event type. This info is used by coalesce system to improve performance.
        private EventType lastEventType;

        // The min interval between two consecutive move event.
        private readonly int timeThreshold;

        /// <summary>
        /// Size of the contact area; touch points centre a rectangle of this size on the position.
        /// </summary>
        public abstract Size PointerSize { get; }
        public abstract float PressureFactor { get; }
        public abstract Boolean IsPrimary { get; }
        public abstract Boolean IsEraser { get; }
        public abstract PointerType PointerType { get; }
        public abstract Object RawData { get; }

        /// <summary>
        /// Reads the coalescing threshold once, so later changes to the setting do not affect an
        /// existing device.
        /// </summary>
        public PointerDeviceBase(Int32 Id)
            : base(Id)
        {
            intermediateMovePoint = new List<Point>();
            timeThreshold = Properties.Settings.Default.Threshold;
        }

        // Returns the collected intermediate move points.
        public override TouchPointCollection GetIntermediateTouchPoints(IInputElement relativeTo)
        {
            TouchPointCollection intermediatePointerList = new TouchPointCollection();
            if (relativeTo is UIElement)
            {
                foreach (Point ePosition in intermediateMovePoint)
                {
                    // A null or disposed target gets the raw stored position; otherwise the point
                    // is mapped from the root visual into the target's coordinates.
                    Visual relativeToVisual = relativeTo as Visual;
                    if (relativeToVisual == null || relativeToVisual.IsDisposed())
                    {
                        // The rectangle is centred on the point, e.g. a 10x6 size gives Rect(-5,
                        // -3, 10, 6).
                        intermediatePointerList.Add(new TouchPoint(this, ePosition,
                            new Rect(-PointerSize.Width / 2, -PointerSize.Height / 2, PointerSize.Width, PointerSize.Height),
                            TouchAction.Move));
                    }
                    else
                    {
                        intermediatePointerList.Add(new TouchPoint(this,
                            (ActiveSource.RootVisual.TransformToVisual(relativeToVisual)).Transform(ePosition),
                            new Rect(-PointerSize.Width / 2, -PointerSize.Height / 2, PointerSize.Width, PointerSize.Height),
                            TouchAction.Move));
                    }
                }
            }

            // Empty when relativeTo is not a UIElement, even if intermediate points exist.
            return intermediatePointerList;
        }

        /// <summary>
        /// Returns a snapshot of the current TouchPoint position for this device 
        /// </summary>
        public override TouchPoint GetTouchPoint(IInputElement relativeTo)
        {
            Visual relativeToVisual = relativeTo as Visual;

            Point ePosition;
            Rect eSize;
            TouchAction eAction;

            switch (lastEventType)
            {
                case EventType.TouchUp:
                    eAction = TouchAction.Up;
                    break;
                case EventType.TouchDown:
                    eAction = TouchAction.Down;
                    break;
                // None and intermediate moves both report as Move, so merged points appear as
                // ordinary movement.
                default: //EventType.TouchMove: EventType.TouchMoveIntermediate: EventType.None:
                    eAction = TouchAction.Move;
                    break;
            }

            if (relativeToVisual == null)
            {
                ePosition = lastEventPosition;
            }
            else
            {
                if (relativeToVisual.IsDisposed())
                {
                    ePosition = lastEventPosition;
                }
                else
                {
                    ePosition = (ActiveSource.RootVisual.TransformToVisual(relativeToVisual)).Transform(lastEventPosition);
                }
            }

            eSize = new Rect(-PointerSize.Width / 2, -PointerSize.Height / 2, PointerSize.Width, PointerSize.Height);

            // PressureFactor is not supported yet by most device drivers
            return new TouchPoint(this, ePosition, eSize, eAction);
        }

        /// <summary>
        /// Indicates the beginning of a multiTouch gesture.
        /// </summary>
        /// <param name="activeSource"></param>
        /// <param name="position"></param>
        public void RaisePointerDown(PresentationSource activeSource, Point position)
        {
            // Points left over from a merged move run are kept so they can still be read as
            // intermediate points.
            if (lastEventType != EventType.TouchMoveIntermediate)
            {
                intermediateMovePoint.Clear();
            }

            lastEventPosition = position;
            lastEventTime = DateTime.Now;
            lastEventType = EventType.TouchDown;

            // The source must be set before Activate, which requires an active source.
            SetActiveSource(activeSource);

            if (!IsActive)
            {
                Activate();
            }

            // Reports the down only after the position, time and type have been stored, because
            // GetTouchPoint reads them during the report.
            ReportDown();
        }

        /// <summary>
        /// Adds the point to device stack then either it will be raised
        /// </summary>
        public void RaisePointerMove(Point position)
        {
            CoalesceEvents(position);
        }

        /// <summary>
        /// Does nothing if the device is not active, so a repeated up is ignored.
        /// </summary>
        public void RaisePointerUp()
        {
            if (IsActive)
            {
                if (lastEventType != EventType.TouchMoveIntermediate)
                {
                    intermediateMovePoint.Clear();
                }

                lastEventTime = DateTime.Now;
                lastEventType = EventType.TouchUp;
                ReportUp();

                // Checked again because handlers run during ReportUp may already have deactivated
                // the device.
                if (IsActive)
                {
                    Deactivate();
                }
            }
        }

        /// <summary>
        /// Reports a move, or keeps the point as intermediate when it is too close in time or distance.
        /// </summary>
        protected void CoalesceEvents(Point position)
        {
            if (IsActive)
            {
                // Measured before any state changes, against the last reported event, not the last
                // merged one.
                TimeSpan timeSinceLastEvent = DateTime.Now - lastEventTime;

                if (lastEventType != EventType.TouchMoveIntermediate)
                {
                    intermediateMovePoint.Clear();
                }

                // Only a move can be merged with an earlier move; the first move after a down is
                // always reported.
                if (lastEventType == EventType.TouchMove || lastEventType == EventType.TouchMoveIntermediate)
                {
                    // A move that comes within the threshold in milliseconds of the last reported
                    // event is held back without checking distance.
                    bool coalesce = timeSinceLastEvent.TotalMilliseconds <= timeThreshold;

                    if (!coalesce)
                    {
                        Vector delta = position - lastEventPosition;

                        // Distance is used as criteria as time and difference is not a good enough indicator
                        double dMovement = Math.Ceiling(delta.Length);

                        coalesce = !(dMovement > 1);
                    }

                    if (coalesce)
                    {
                        intermediateMovePoint.Add(position);

                        // lastEventPosition and lastEventTime stay at the last reported move, so
                        // merged points accumulate distance and time until one passes both tests.
                        lastEventType = EventType.TouchMoveIntermediate;

                        return;
                    }
                }

                // Stored before ReportMove so GetTouchPoint returns the new position to handlers.
                lastEventPosition = position;
                lastEventTime = DateTime.Now;
                lastEventType = EventType.TouchMove;

                ReportMove();
            }
        }
    }
}
