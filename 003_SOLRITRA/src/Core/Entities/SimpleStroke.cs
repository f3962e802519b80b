/*
 * Converts implicitly in both directions between this plain holder and a WPF ink Stroke.
 */
namespace SOLRITRA.Core.Entities
{
	using System.Windows.Ink;
	using System.Windows.Input;

	public class SimpleStroke
	{
		public DrawingAttributes DrawingAttributes { get; set; }
		public StylusPointCollection StylusPoints { get; set; }

		public static implicit operator Stroke(SimpleStroke data)
		{
			var stylusPoints = data.StylusPoints;
			// Drawing attributes are cloned so the stroke and the holder can be restyled
			// independently. A null holder or null attributes throws here.
			var drawingAttributes = data.DrawingAttributes.Clone();
			var stroke = new Stroke(stylusPoints, drawingAttributes);

			return stroke;
		}

		public static implicit operator SimpleStroke(Stroke data)
		{
			var result = new SimpleStroke();
			result.StylusPoints = data.StylusPoints;
			result.DrawingAttributes = data.DrawingAttributes.Clone();

			return result;
		}
	}
}
