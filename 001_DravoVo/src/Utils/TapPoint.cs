/*
 * Holds one press as the gesture recognisers track it: device id, window and screen positions,
 * timing, farthest movement and an attached object such as a hold timer.
 */
using System;
using System.Windows;

namespace DravoVo.Utils
{
    public class TapPoint
    {
        public string ID { get; set; }
        public object OriginalSource { get; set; }
        public Point LastPoint { get; set; }
        public Point StartPoint { get; set; }
        public Point StartScreenPoint { get; set; }
        public DateTime? EndTime { get; set; } = null;
        public DateTime StartTime { get; set; }
        public double MaxMovement { get; set; }
        public object Data { get; set; }
    }
}
