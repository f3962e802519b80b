/*
 * Two-dimensional transform with rotation, offset and scale, where scale defaults to 1.
 */
namespace SOLRITRA.Core.Entities
{
	public class Transformation2D
	{
		public double Rotation { get; set; }
		public double X { get; set; }
		public double Y { get; set; }
		public double ScaleX { get; set; } = 1;
		public double ScaleY { get; set; } = 1;

		public override bool Equals(object obj)
		{
			if (ReferenceEquals(null, obj))
				return false;

			if (this.GetType() != obj.GetType())
				return false;

			return this.GetHashCode() == obj.GetHashCode();
		}

		public override int GetHashCode()
		{
			// Equal field values format to equal text, so Equals, which compares these hashes,
			// treats such instances as equal. Formatting follows the current culture.
			var result = $@"Rotation:{Rotation}, X:{X}, Y:{Y}, ScaleX:{ScaleX}, ScaleY:{ScaleY}";
			return result.GetHashCode();
		}
	}
}
