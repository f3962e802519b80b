/*
 * Converts WPF ink strokes to and from plain holders of stylus points and drawing attributes; the
 * list conversions go element by element through the single-stroke operators.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Ink;
using System.Windows.Input;
using Newtonsoft.Json;

namespace DravoVo
{
    public class SimpleStroke
    {
        public DrawingAttributes DrawingAttributes { get; set; }
        public StylusPointCollection StylusPoints { get; set; }

        /// <summary>
        /// Attributes are cloned, so the new Stroke's attributes are separate from this object's; a
        /// null argument throws.
        /// </summary>
        public static implicit operator Stroke(SimpleStroke data) 
            => new Stroke(data.StylusPoints) { DrawingAttributes = data.DrawingAttributes.Clone() };

        /// <summary>
        /// StylusPoints is assigned by reference, so the result holds the Stroke's own point
        /// collection.
        /// </summary>
        public static implicit operator SimpleStroke(Stroke data) =>
            new SimpleStroke() { StylusPoints = data.StylusPoints, DrawingAttributes = data.DrawingAttributes.Clone() };
    }

    public class SimpleStrokeCollection : List<SimpleStroke>
    {
        public static implicit operator StrokeCollection(SimpleStrokeCollection data)
        {
            var result = new StrokeCollection();

            // A null source yields an empty StrokeCollection instead of null.
            if (data != null)
            {
                data.ForEach(d => result.Add(d));
            }

            return result;
        }

        public static implicit operator SimpleStrokeCollection(StrokeCollection data)
        {
            SimpleStrokeCollection result = new SimpleStrokeCollection();

            // As above, a null StrokeCollection gives an empty list.
            if (data != null)
            {
                foreach (var d in data)
                {
                    result.Add(d);
                }
            }

            return result;
        }

        /// <summary>
        /// Wraps a single stroke so it can be passed where a collection is expected.
        /// </summary>
        public static implicit operator SimpleStrokeCollection(SimpleStroke data)
        {
            return new SimpleStrokeCollection()
            {
                data
            };
        }

        public static implicit operator SimpleStrokeCollection(Stroke data)
        {
            return new SimpleStrokeCollection()
            {
                data
            };
        }
    }
}
