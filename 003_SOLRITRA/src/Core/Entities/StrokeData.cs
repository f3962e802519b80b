/*
 * Stroke sample tied to the surface size it was captured on. Resize scales the pen dimensions and
 * the position to a new size.
 */
namespace SOLRITRA.Core.Entities
{
	using System;
	using System.Windows;
	using System.Windows.Ink;

	public class StrokeData
	{
		public string UID { get; set; }
		public Point Point { get; set; }
		public Size Size { get; set; }
		public StrokeState State { get; set; }
		public StrokeMode Mode { get; set; }
		public float PressureFactor { get; set; } = 0.5f;
		public DrawingAttributes DrawingAttributes { get; set; }
		public DateTime Time { get; set; } = DateTime.Now;
		public string Tag { get; set; }

		public void Resize(Size newSize)
		{
			// The old size is kept because Size is replaced before the point is scaled. For
			// example, going from 100x50 to 200x100 turns width 4 into 8 and point (10,20) into
			// (20,40).
			var curSize = this.Size;

			this.DrawingAttributes.Height = this.DrawingAttributes.Height * newSize.Height / curSize.Height;
			this.DrawingAttributes.Width = this.DrawingAttributes.Width * newSize.Width / curSize.Width;
			this.Size = newSize;

			this.Point = new Point(
				this.Point.X * newSize.Width / curSize.Width,
				this.Point.Y * newSize.Height / curSize.Height);
		}
	}
}
