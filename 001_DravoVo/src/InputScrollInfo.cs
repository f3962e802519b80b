/*
 * Plain container for scroll input data: an input position, a thumb density, a two-coordinate
 * value and a visible area, each read and written directly with no validation or change
 * notification.
 */
using System.Windows;

namespace DravoVo
{
	public class InputScrollInfo
	{
		private ScrollInputPosition _inputPosition;

		private double _thumbDensity;

		private Point _value;

		private double _visibleArea;

		public ScrollInputPosition InputPosition
		{
			get
			{
				return _inputPosition;
			}
			set
			{
				_inputPosition = value;
			}
		}

		public double ThumbDensity
		{
			get
			{
				return _thumbDensity;
			}
			set
			{
				_thumbDensity = value;
			}
		}

		/// <summary>
		/// Value is a System.Windows.Point, so it holds both an X and a Y coordinate.
		/// </summary>
		public Point Value
		{
			get
			{
				return _value;
			}
			set
			{
				_value = value;
			}
		}

		public double VisibleArea
		{
			get
			{
				return _visibleArea;
			}
			set
			{
				_visibleArea = value;
			}
		}
	}
}
