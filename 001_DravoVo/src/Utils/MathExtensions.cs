using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Brush = System.Windows.Media.Brush;


namespace DravoVo.Utils {
    /// <summary>
    /// Zdroje:
    /// http://stackoverflow.com/questions/6416708/calculate-angle-from-matrix-in-c-sharp
    /// </summary>
    public static class MathExtensions {
		//--------------------------------------------------------------------------------------------------------------------------------

		public static Transformation2D Decompose2D( this Matrix matrix ) {
			var t = new Transformation2D();
			var points = new[] {
				matrix.Transform( new Point( 0, 0 ) ),
				matrix.Transform( new Point( 1, 0 ) ),
			};
			// The rotation comes from where the unit X vector lands: atan2 of its image, converted
			// to degrees and rounded to 2 places. For a 90° rotation with scale 2, (1,0) maps to
			// (0,2) and atan2(2,0) gives 90.
			t.Rotation = Math.Round( Math.Atan2( points[1].Y - points[0].Y, points[1].X - points[0].X ) * ( 180 / Math.PI ), 2 );
			// Matrix is a struct, so this removes the found rotation from the local copy only. The
			// caller's matrix is untouched. The scale and offset below are read from this
			// un-rotated copy.
			matrix.Rotate( -t.Rotation );

			// With the rotation removed, the image of (1,1) minus the image of the origin holds
			// the two scale factors. For the 90°/scale 2 example this gives (2,2), so ScaleX =
			// ScaleY = 2.
			var p2 = new[] {
				matrix.Transform( new Point( 0, 0 ) ),
				matrix.Transform( new Point( 1, 1 ) )
			};

			t.ScaleX = Math.Round( p2[1].X - p2[0].X, 4 );
			t.ScaleY = Math.Round( p2[1].Y - p2[0].Y, 4 );
			// The offsets are read after the rotation was removed. Rotate turns the translation
			// too, so these are the rotated offsets, not the original OffsetX/OffsetY.
			t.X = Math.Round( matrix.OffsetX, 2 );
			t.Y = Math.Round( matrix.OffsetY, 2 );
			return t;
		}
		//--------------------------------------------------------------------------------------------------------------------------------
		public static Matrix TransformToVisual( this Matrix     matrix,
		                                        FrameworkElement element ) {
			var tr = element.RenderTransform;
			// The element's render transform is undone step by step: rotation first, then scale
			// about its offset, then translation. A zero scale factor turns 1/ScaleX into
			// infinity.
			var o = (Transformation2D)tr.Decompose2D();
			matrix.Rotate( -o.Rotation );
			matrix.ScaleAt( (1 / o.ScaleX), (1 / o.ScaleY), o.X, o.Y );
			matrix.Translate( -o.X, -o.Y );
			return matrix;
		}

		#region Extension getters

		//--------------------------------------------------------------------------------------------------------------------------------
		public static Transformation2D Decompose2D( this Transform transform ) {
			return (Transformation2D)transform.Value.Decompose2D();
		}

		#endregion

		#region Vector

		//--------------------------------------------------------------------------------------------------------------------------------
		/// <summary>
		/// Zmensí vektor o danný percentuálni hodnotu
		/// </summary>
		/// <param name="vector">Vektor</param>
		/// <param name="percent">Percentuálna hodnota</param>
		/// <returns>Zmenšený vektor</returns>
		public static Vector ReduceVector( this Vector vector,
		                                   double percent ) {
			// percent is used as a plain factor: 0.5 halves the vector and 50 makes it 50 times
			// longer.
			vector.X *= percent;
			vector.Y *= percent;
			return vector;
		}

		//--------------------------------------------------------------------------------------------------------------------------------
		/// <summary>
		/// Zmensi vektor na maximálnu dĺžku
		/// </summary>
		/// <param name="vector">Vektor</param>
		/// <param name="maxLenght">Maximálna dĺžka vektoru</param>
		/// <returns>Zmenšený vektor (ak je vstupny vektor mensi ako maximálna dlzka, vracia vstupny vektor)</returns>
		public static Vector LimitVector( this Vector vector,
		                                  double maxLenght ) {
			if( Math.Abs( vector.Length ) > maxLenght ) {
				// The vector is scaled uniformly, so its direction is kept. Example: (6,8) has
				// length 10; with a limit of 5 the multiplier is 0.5, giving (3,4).
				var multiplier = maxLenght / Math.Abs( vector.Length );
				vector.X *= multiplier;
				vector.Y *= multiplier;
			}
			return vector;
		}

		//--------------------------------------------------------------------------------------------------------------------------------
		/// <summary>
		/// Otočí vektor o uhol
		/// </summary>
		/// <param name="v">Vektor</param>
		/// <param name="angle">Uhol rotácie</param>
		/// <returns>Otočený vektor</returns>
		public static Vector RotateVector( this Vector v,
		                                   double angle ) {
			// A zero angle or a zero-length vector is returned unchanged. This also skips
			// Get2DAngle, which would divide by a zero length.
			if( angle == 0 || v.Length == 0 ) return v;
			// The angle is measured from +X with Y flipped. For b = (1,0) the cross product is
			// -v.Y, so a vector pointing up on screen gets a positive angle. The negated sine
			// below undoes that flip.
			var ang = v.Get2DAngle( new Vector( 1, 0 ) );
			var newX = v.Length * Math.Cos( (ang + angle) * Math.PI / 180 );
			// Example: v = (0,-1) gives ang = 90. With angle 0 the result would be (cos 90, -sin
			// 90) = (0,-1), the input again.
			var newY = -v.Length * Math.Sin( (ang + angle) * Math.PI / 180 );
			return new Vector( newX, newY );
		}

		//--------------------------------------------------------------------------------------------------------------------------------
		/// <summary>
		/// Vypočítá uhol vektoru A vzhľadom na vektor B
		/// </summary>
		/// <param name="a">Vektor A</param>
		/// <param name="b">Vektor B</param>
		/// <returns>Uhol, o ktorý je vektor A otočený voči vektoru B.</returns>
		public static double Get2DAngle( this Vector a,
		                                 Vector b ) {
			// If either vector has zero length, this is 0/0 and the result is NaN. The clamps
			// below do not change NaN.
			var cos = ( a.X * b.X + a.Y * b.Y ) / ( a.Length * b.Length );
			// Rounding can push the cosine slightly past ±1, and Acos would then return NaN.
			// Clamping keeps parallel vectors at exactly 0° or 180°.
			if( cos > 1 ) cos = 1;
			if( cos < -1 ) cos = -1;

			// The sign of the 2D cross product picks the side, so the result lies in -180..180
			// instead of Acos's 0..180.
			if( a.X * b.Y - a.Y * b.X >= 0 ) return Math.Acos( cos ) * 180 / Math.PI;
			return -Math.Acos( cos ) * 180 / Math.PI;
		}

		#endregion

		#region Double

		//--------------------------------------------------------------------------------------------------------------------------------
		/// <summary>
		/// Obmedzi hodnotu (vráti menší z max hodnoty alebo vstupnej hodnoty)
		/// </summary>
		/// <param name="value">Hodnota</param>
		/// <param name="maxLenght">Obmedzenie (musí byť kladné číslo)</param>
		/// <returns>max( -obmedzenie, min( obmedzenie, hodnota ) )</returns>
		public static double AbsoluteLimit( this double value,
		                                    double maxLenght ) {
			// Keeps value in -maxLenght..maxLenght. With 5: 7 becomes 5 and -9 becomes -5. A
			// negative limit makes the result always equal -maxLenght.
			return Math.Max( -maxLenght, Math.Min( maxLenght, value ) );
		}

		#endregion

		#region Rect

		//--------------------------------------------------------------------------------------------------------------------------------
		/// <summary>
		/// Skontroluje či sú dva <see cref="Rect"/> ekvivalentné (aj keď nemajú rovnaký sender).
		/// </summary>
		/// <param name="rect">Prvý objekt Rect.</param>
		/// <param name="rect2">Druhý objekt Rect.</param>
		/// <param name="decimals">Počet desatinných miest, na ktoré sú zaokrúhľované Height a Width (defaultne 0).</param>
		/// <returns><c>true</c> - ak sú oba Rect ekvivalentné, inak <c>false</c>.</returns>
		public static bool IsEqual( this Rect rect,
		                            Rect rect2,
		                            int decimals = 0 ) {
			// NaN never equals NaN, so matching NaN fields are counted as equal explicitly. Each
			// field is rounded to decimals places first, so with the default 0, 10.4 and 10.2
			// match.
			return ( Math.Round( rect.X, decimals ) == Math.Round( rect2.X, decimals ) || Double.IsNaN( rect.X ) && Double.IsNaN( rect2.X ) ) &&
			       ( Math.Round( rect.Y, decimals ) == Math.Round( rect2.Y, decimals ) || Double.IsNaN( rect.Y ) && Double.IsNaN( rect2.Y ) ) &&
			       ( Math.Round( rect.Width, decimals ) == Math.Round( rect2.Width, decimals ) || Double.IsNaN( rect.Width ) && Double.IsNaN( rect2.Width ) ) &&
			       ( Math.Round( rect.Height, decimals ) == Math.Round( rect2.Height, decimals ) || Double.IsNaN( rect.Height ) && Double.IsNaN( rect2.Height ) );
		}

		#endregion

		#region Vector

		//--------------------------------------------------------------------------------------------------------------------------------
		/// <summary>
		/// Skontroluje, či je daný vektor (alebo jeho otočená inštancia o <see cref="angleMax"/> stupňov) orientovany smerom do prava
		/// </summary>
		/// <param name="vector">Vektor</param>
		/// <param name="angleMax">Maximálny rozdiel v uhle</param>
		/// <param name="minVectorLength">Minimálna dĺžka vektoru, pokiaľ je vstupný vektor menší, funkcia vracia <code>false</code></param>
		/// <returns></returns>
		public static bool IsRight( this Vector vector,
		                            int angleMax = 20,
		                            double minVectorLength = 0 ) {
			// A zero-length vector never counts as any direction, even with the default
			// minVectorLength of 0, because the test is <=.
			if( vector.Length <= minVectorLength ) return false;
			// Atan2 is called with X and Y swapped, so the angle is measured from +Y toward +X and
			// rounded to whole degrees. With WPF's downward Y axis: (0,1) down is 0, (1,0) right
			// is 90, (0,-1) up is 180, (-1,0) left is -90 + 360 = 270.
			var angle = ( Math.Round( Math.Atan2( vector.X, vector.Y ) * 180 / Math.PI ) + 360 ) % 360;
			if( angle > 90 + angleMax || angle < 90 - angleMax ) return false;
			return true;
		}

		//--------------------------------------------------------------------------------------------------------------------------------        
		/// <summary>
		/// Skontroluje, či je daný vektor (alebo jeho otočená inštancia o <see cref="angleMax"/> stupňov) orientovany smerom do ľava
		/// </summary>
		/// <param name="vector">Vektor</param>
		/// <param name="angleMax">Maximálny rozdiel v uhle</param>
		/// <param name="minVectorLength">Minimálna dĺžka vektoru, pokiaľ je vstupný vektor menší, funkcia vracia <code>false</code></param>
		/// <returns></returns>
		public static bool IsLeft( this Vector vector,
		                           int angleMax = 20,
		                           double minVectorLength = 0 ) {
			if( vector.Length <= minVectorLength ) return false;
			var angle = ( Math.Round( Math.Atan2( vector.X, vector.Y ) * 180 / Math.PI ) + 360 ) % 360;
			// Left is 270 ± angleMax. With the default 20 this accepts 250 to 290.
			if( angle >= 270 - angleMax && angle <= 270 + angleMax ) return true;
			return false;
		}

		//--------------------------------------------------------------------------------------------------------------------------------        
		/// <summary>
		/// Skontroluje, či je daný vektor (alebo jeho otočená inštancia o <see cref="angleMax"/> stupňov) orientovany smerom do 
		/// strán (ľavo alebo do prava).
		/// </summary>
		/// <param name="vector">Vektor</param>
		/// <param name="angleMax">Maximálny rozdiel v uhle</param>
		/// <param name="minVectorLength">Minimálna dĺžka vektoru, pokiaľ je vstupný vektor menší, funkcia vracia <code>false</code></param>
		/// <returns></returns>
		public static bool IsHorizontal( this Vector vector,
		                                 int angleMax = 20,
		                                 double minVectorLength = 0 ) {
			if( vector.Length <= minVectorLength ) return false;
			var angle = ( Math.Round( Math.Atan2( vector.X, vector.Y ) * 180 / Math.PI ) + 360 ) % 360;
			if( angle >= 90 - angleMax && angle <= 90 + angleMax ) return true;
			if( angle >= 270 - angleMax && angle <= 270 + angleMax ) return true;
			return false;
		}

		//--------------------------------------------------------------------------------------------------------------------------------
		/// <summary>
		/// Skontroluje, či je daný vektor (alebo jeho otočená inštancia o <see cref="angleMax"/> stupňov) orientovany smerom do hora
		/// </summary>
		/// <param name="vector">Vektor</param>
		/// <param name="angleMax">Maximálny rozdiel v uhle</param>
		/// <param name="minVectorLength">Minimálna dĺžka vektoru, pokiaľ je vstupný vektor menší, funkcia vracia <code>false</code></param>
		/// <returns></returns>
		public static bool IsTop( this Vector vector,
		                          int angleMax = 20,
		                          double minVectorLength = 0 ) {
			if( vector.Length <= minVectorLength ) return false;

			var angle = ( Math.Round( Math.Atan2( vector.X, vector.Y ) * 180 / Math.PI ) + 360 ) % 360;
			// Up is 180, because screen Y grows downward.
			if( angle >= 180 - angleMax && angle <= 180 + angleMax ) return true;

			return false;
		}

		//--------------------------------------------------------------------------------------------------------------------------------
		/// <summary>
		/// Skontroluje, či je daný vektor (alebo jeho otočená inštancia o <see cref="angleMax"/> stupňov) orientovany smerom dole
		/// </summary>
		/// <param name="vector">Vektor</param>
		/// <param name="angleMax">Maximálny rozdiel v uhle</param>
		/// <param name="minVectorLength">Minimálna dĺžka vektoru, pokiaľ je vstupný vektor menší, funkcia vracia <code>false</code></param>
		/// <returns></returns>
		public static bool IsBottom( this Vector vector,
		                             int angleMax = 20,
		                             double minVectorLength = 0 ) {
			if( vector.Length <= minVectorLength ) return false;

			var angle = ( Math.Round( Math.Atan2( vector.X, vector.Y ) * 180 / Math.PI ) + 360 ) % 360;
			// Down sits at 0, so its tolerance band wraps around 360. Both 0..angleMax and
			// 360-angleMax..360 count.
			if( angle <= angleMax ) return true;
			if( angle >= 360 - angleMax ) return true;

			return false;
		}

		//--------------------------------------------------------------------------------------------------------------------------------
		/// <summary>
		/// Skontroluje, či je daný vektor (alebo jeho otočená inštancia o <see cref="angleMax"/> stupňov) orientovany smerom hore/dole
		/// </summary>
		/// <param name="vector">Vektor</param>
		/// <param name="angleMax">Maximálny rozdiel v uhle</param>
		/// <param name="minVectorLength">Minimálna dĺžka vektoru, pokiaľ je vstupný vektor menší, funkcia vracia <code>false</code></param>
		/// <returns></returns>
		public static bool IsVertical( this Vector vector,
		                               int angleMax = 20,
		                               double minVectorLength = 0 ) {
			if( vector.Length <= minVectorLength ) return false;

			var angle = ( Math.Round( Math.Atan2( vector.X, vector.Y ) * 180 / Math.PI ) + 360 ) % 360;
			// Vertical accepts the up band around 180 and the down band that wraps through 0/360.
			if( angle >= 180 - angleMax && angle <= 180 + angleMax ) return true;
			if( angle <= angleMax ) return true;
			if( angle >= 360 - angleMax ) return true;

			return false;
		}

		#endregion

		#region Get2DAngle

		//--------------------------------------------------------------------------------------------------------------------------------
		/// <summary>
		/// Konverzia stupňov na radiány
		/// </summary>
		/// <param name="degrees">Objekt typu <see cref="double"/></param>
		/// <returns>Uhol v radiánoch</returns>
		public static double DegreesToRadians( this double degrees ) {
			return degrees * Math.PI / 180;
		}

		//--------------------------------------------------------------------------------------------------------------------------------
		/// <summary>
		/// Výpočet vzdialenosti medzi dvoma bodmi
		/// </summary>
		/// <param name="p1">Prvý bod</param>
		/// <param name="p2">Druhý bod</param>
		/// <returns>Vzdialenosť medzi dvoma bodmi</returns>
		public static double GetDistance( this Point p1,
		                                  Point p2 ) {
			// This gives the same value as Distance below, computed with Math.Pow instead of plain
			// multiplication.
			return Math.Sqrt( Math.Pow( p1.X - p2.X, 2 ) + Math.Pow( p1.Y - p2.Y, 2 ) );
		}

		#endregion

        //--------------------------------------------------------------------------------------------------------------------------------
        public static bool IsNullOrEmpty( this Size size )
        {
            // A zero or negative width or height also counts as empty, not only Size.Empty.
            return size.IsEmpty || size.Width <= 0 || size.Height <= 0;
        }

        //--------------------------------------------------------------------------------------------------------------------------------
        public static bool IsNullOrEmpty( this Rect rect ) {return rect.IsEmpty || rect.Width <= 0 || rect.Height <= 0; }

		#region GetShortDistance

		public static Point[] GetPoints( this RectangleGeometry g1 ) {
			return new List<Point> {
										   g1.Transform.Transform( g1.Rect.TopLeft ),
										   g1.Transform.Transform( g1.Rect.TopRight ),
										   g1.Transform.Transform( g1.Rect.BottomRight ),
										   g1.Transform.Transform( g1.Rect.BottomLeft )
								   }.ToArray();
		}

		//--------------------------------------------------------------------------------------------------------------------------------
		/// <summary>
		/// Spočíta najkratšiu vzdialenosť medzi dvoma štvorcami
		/// </summary>
		/// <param name="g1">Prvý štvorec</param>
		/// <param name="g2">Druhý štvorec</param>
		/// <returns>
		/// Najbližsie body medzi 2 stvorcami, <param name="g1"></param>prvý bod, <param name="g2"></param>druhý bod. Prvý bod sa nachádza na prvom stvorci,
		/// druhý bod na druhom stvorci
		/// </returns>
		public static Point[] GetShortDistance( this RectangleGeometry g1,
		                                        RectangleGeometry g2 ) {
			// The corners are taken after each geometry's Transform, so rotated rectangles are
			// measured in their transformed positions.
			var g1_points = g1.GetPoints();

			int i, j;
			var num_pts_a = g1_points.Length;
			Point p1_a, p2_a, p1_b, p2_b; // lines a[0]-->a[1] and b[0]-->b[1]
			double dist; // distance between the segments
			double best_dist; // smallest distance found so far
			var g2_points = g2.GetPoints();
			var num_pts_b = g2_points.Length;
			Point[] best_points = null;

			best_dist = double.MaxValue;

			// Check the segments formed by consecutive points from list a.
			for( i = 0; i < num_pts_a; i++ )
			{
				p1_a = g1_points[i];

				// The last corner pairs with the first, so the four edges close the rectangle. 4 ×
				// 4 = 16 edge pairs are compared.
				p2_a = (i < num_pts_a - 1 ? g1_points[i + 1] : g1_points[0]);

				// Search segments formed by consecutive points in b.
				for( j = 0; j < num_pts_b; j++ )
				{
					p1_b = g2_points[j];
					p2_b = (j < num_pts_b - 1 ? g2_points[j + 1] : g2_points[0]);

					// Find the distance between the segments
					// and set best_dist if this is an improvement.
					dist = FindDistanceBetweenSegments(
									 p1_a, p2_a, p1_b, p2_b, out var close1, out var close2);
					// Strictly less than, so on ties the first edge pair found is kept.
					if( dist < best_dist )
					{
						best_points = new Point[2];

						best_points[0] = close1;
						best_points[1] = close2;
						best_dist = dist;
					}
				}
			}

			// best_points stays null only if no pair gave a distance below double.MaxValue, for
			// example when every distance is NaN. Two default (0,0) points are then returned.
			return best_points ?? new Point[2];
		}

		//--------------------------------------------------------------------------------------------------------------------------------
		/// <summary>
		/// Spočíta vzdialenosť medzi 2 úsečkami, z toho 4 vzdialenosti sú prepony pravouhlého trojuholníka, takže nemôžu byť najkratšie
		/// pretože by sa tam mohol nachádzať pravý uhol.
		/// Používa <see cref="FindDistanceToSegment">FindDistanceToSegment</see>
		///  a <see cref="FindIntersection">FindIntersection</see>
		/// </summary>
		private static double FindDistanceBetweenSegments( Point p1,
		                                                   Point p2,
		                                                   Point p3,
		                                                   Point p4,
		                                                   out Point close1,
		                                                   out Point close2 ) {
			// See if the segments intersect.
			FindIntersection(p1, p2, p3, p4,
							 out var lines_intersect, out var segments_intersect,
							 out var intersection,
							 out close1, out close2);
			// When the segments cross, the distance is 0 and both closest points are the crossing
			// point.
			if( segments_intersect )
			{
				close1 = intersection;
				close2 = intersection;
				return 0;
			}

			// Find the other distances.
			var smallest_distance = double.MaxValue;
			double d;

			// Segments that do not cross are closest at an endpoint of one of them. So the four
			// endpoint-to-other-segment distances cover every case.
			d = FindDistanceToSegment(p1, p3, p4, out var c);
			if( d < smallest_distance )
			{
				smallest_distance = d;
				// close1 always lies on the first segment (p1-p2) and close2 on the second
				// (p3-p4). The later branches keep that order.
				close1 = p1;
				close2 = c;
			}

			d = FindDistanceToSegment(p2, p3, p4, out c);
			if( d < smallest_distance )
			{
				smallest_distance = d;
				close1 = p2;
				close2 = c;
			}

			d = FindDistanceToSegment(p3, p1, p2, out c);
			if( d < smallest_distance )
			{
				smallest_distance = d;
				close1 = c;
				close2 = p3;
			}

			d = FindDistanceToSegment(p4, p1, p2, out c);
			if( d < smallest_distance )
			{
				smallest_distance = d;
				close1 = c;
				close2 = p4;
			}

			return smallest_distance;
		}

		//--------------------------------------------------------------------------------------------------------------------------------
		/// <summary>        
		/// Finds the point where the lines through p1-p2 and p3-p4 intersect, whether the segments themselves intersect,
		/// and the points on both segments that lie closest to that intersection.
		/// </summary>
		private static void FindIntersection( Point p1,
		                                      Point p2,
		                                      Point p3,
		                                      Point p4,
		                                      out bool lines_intersect,
		                                      out bool segments_intersect,
		                                      out Point intersection,
		                                      out Point close_p1,
		                                      out Point close_p2 ) {
			// Get the segments' parameters.
			double dx12 = p2.X - p1.X;
			double dy12 = p2.Y - p1.Y;
			double dx34 = p4.X - p3.X;
			double dy34 = p4.Y - p3.Y;

			// Solve for t1 and t2
			double denominator = ( dy12 * dx34 - dx12 * dy34 );

            double t1, t2;
            try
            {
                // t1 is the parameter along p1→p2 and t2 along p3→p4. A value of 0 is the start
                // point and 1 is the end point.
                t1 = ( ( p1.X - p3.X ) * dy34 + ( p3.Y - p1.Y ) * dx34 ) / denominator;
            }
            catch
            {
                lines_intersect = false;
                segments_intersect = false;
                intersection = new Point( double.NaN, double.NaN );
                close_p1 = new Point( double.NaN, double.NaN );
                close_p2 = new Point( double.NaN, double.NaN );
                return;
            }

			lines_intersect = true;

			// With parallel segments the denominator is 0, so t1 and t2 become infinite or NaN.
			// Every comparison with NaN is false, so segments_intersect stays false.
			t2 = ( ( p3.X - p1.X ) * dy12 + ( p1.Y - p3.Y ) * dx12 ) / -denominator;

			// Find the point of intersection.
			intersection = new Point(p1.X + dx12 * t1, p1.Y + dy12 * t1);

			// The segments intersect if t1 and t2 are between 0 and 1.
			segments_intersect = ( ( t1 >= 0 ) && ( t1 <= 1 ) && ( t2 >= 0 ) && ( t2 <= 1 ) );

			// Find the closest points on the segments.
			if( t1 < 0 )
			{
				// Clamping t1 and t2 to 0..1 pulls the intersection of the lines back onto each
				// segment's nearest end.
				t1 = 0;
			}
			else if( t1 > 1 )
			{
				t1 = 1;
			}

			if( t2 < 0 )
			{
				t2 = 0;
			}
			else if( t2 > 1 )
			{
				t2 = 1;
			}

			close_p1 = new Point(p1.X + dx12 * t1, p1.Y + dy12 * t1);
			close_p2 = new Point(p3.X + dx34 * t2, p3.Y + dy34 * t2);
		}

		//--------------------------------------------------------------------------------------------------------------------------------
		/// <summary>
		/// Calculates the distance from point pt to the line segment from p1 to p2.
		/// </summary>
		/// <returns></returns>
		private static double FindDistanceToSegment( Point pt,
		                                             Point p1,
		                                             Point p2,
		                                             out Point closest ) {
			double dx = p2.X - p1.X;
			double dy = p2.Y - p1.Y;

			// A segment whose ends coincide would give 0/0 for t below. The plain point distance
			// is used instead.
			if( ( dx == 0 ) && ( dy == 0 ) )
			{
				// It's a point not a line segment.
				closest = p1;
				dx = pt.X - p1.X;
				dy = pt.Y - p1.Y;
				return Math.Sqrt(dx * dx + dy * dy);
			}

			// Calculate the t that minimizes the distance.
			var t = ( ( pt.X - p1.X ) * dx + ( pt.Y - p1.Y ) * dy ) / ( dx * dx + dy * dy );

			// See if this represents one of the segment's
			// end points or a point in the middle.
			if( t < 0 )
			{
				closest = new Point(p1.X, p1.Y);
				dx = pt.X - p1.X;
				dy = pt.Y - p1.Y;
			}
			else if( t > 1 )
			{
				closest = new Point(p2.X, p2.Y);
				dx = pt.X - p2.X;
				dy = pt.Y - p2.Y;
			}
			else
			{
				closest = new Point(p1.X + t * dx, p1.Y + t * dy);
				dx = pt.X - closest.X;
				dy = pt.Y - closest.Y;
			}

			return Math.Sqrt(dx * dx + dy * dy);
		}

		#endregion

		//--------------------------------------------------------------------------------------------------------------------------------
		public static Point Center( this Rect     rect ) { return rect.IsNullOrEmpty() ? new Point() : new Point( rect.X + rect.Width / 2, rect.Y + rect.Height / 2 ); }

		//--------------------------------------------------------------------------------------------------------------------------------
		/// <summary>
		/// Obmedzí bod na zadaný rectangle, každú súradnicu samostatne na hranice rectangleu.
		/// </summary>
		/// <param name="point">Vstupný bod</param>
		/// <param name="rect">Rectangle</param>
		/// <returns>Bod v rectangli (Ľubovolná jeho strana)</returns>
		public static Point LimitToRect( this Point point,
		                                 Rect rect ) {
			double y = point.Y;
			double x = point.X;

			// Each axis is clamped on its own. A point outside a corner moves to that corner.
			if( point.X < rect.Left ) x = rect.Left;
			if( point.X > rect.Right ) x = rect.Right;

			if( point.Y < rect.Top ) y = rect.Top;
			if( point.Y > rect.Bottom ) y = rect.Bottom;

			return new Point(x, y);
		}

		#region --Overridable Methods--

		//--------------------------------------------------------------------------------------------------------------------------------
		/// <summary>
		/// Zistí, či je hodnota v parametri <code>value</code> konvertovateľná na čislo.
		/// </summary>
		/// <param name="value">Hodnota, voči ktorej sa overuje, či je číslo</param>
		/// <param name="cultureName">Názov kultúry</param>
		/// <returns>
		/// Ak hodnota je číslo, funkcia vracia hodnotu <code>true</code>, inak <code>false</code>.
		/// </returns>
		/// <remarks>
		/// Funkcia je prehľadávaná podľa "dátových" typov (kde každý typ má svoj report result)
		/// </remarks>
		public static bool IsNumeric( this object     value,
		                              string cultureName = null ) {
			// DateTime and bool are rejected before the string parse below gets a chance to run.
			if( value == null || value is DateTime || value is bool ) return false;
			// ak je typ cislo, tak vratime true
			if( value is Int16 ||
				value is Int32 ||
				value is Int64 ||
				value is Decimal ||
				value is Single ||
				value is Double ) return true;
			try
			{
				CultureInfo culture;
				if( string.IsNullOrEmpty( cultureName ) ) { culture = CultureInfo.CurrentCulture; }
				else { culture = new CultureInfo(cultureName); }

				bool isNumber;
				// NumberStyles.Any also accepts currency symbols, thousands separators,
				// parentheses and exponents of the given culture. So "(1,000)" passes in a culture
				// that uses a comma for thousands.
				if( value is string ) isNumber = Double.TryParse((string)value, NumberStyles.Any, culture, out _);
				else isNumber = Double.TryParse(value.ToString(), NumberStyles.Any, culture, out _);
				return isNumber;

			} catch { }
			return false;
		}

		#endregion

		//--------------------------------------------------------------------------------------------------------------------------------
		/// <summary>
		/// Otočí bod o uhol (v stupňoch).
		/// </summary>
		/// <param name="point">Bod, ktorý sa bude otáčať</param>
		/// <param name="centerPoint">Stred otáčania</param>
		/// <param name="angleInDegrees">Uhoľ otáčania v stupňoch</param>
		/// <returns></returns>
		public static Point RotatePoint( this Point point,
		                                 Point centerPoint,
		                                 double angleInDegrees ) {
			// With Y pointing down, a positive angle turns the point clockwise on screen. (10,0)
			// rotated 90° about the origin becomes (0,10).
			double angleInRadians = angleInDegrees * (Math.PI / 180);
			double cosTheta = Math.Cos(angleInRadians);
			double sinTheta = Math.Sin(angleInRadians);
			Point returnPoint = new Point();
			returnPoint.X =
				( cosTheta * ( point.X - centerPoint.X ) -
				  sinTheta * ( point.Y - centerPoint.Y ) + centerPoint.X );
			returnPoint.Y =
				( sinTheta * ( point.X - centerPoint.X ) +
				  cosTheta * ( point.Y - centerPoint.Y ) + centerPoint.Y );
			return returnPoint;
		}

		//--------------------------------------------------------------------------------------------------------------------------------
		/// <summary>
		/// Vypočíta uhol medzi dvoma bodmi
		/// </summary>
		/// <param name="firstPoint">Prvý bod</param>
		/// <param name="secondPoint">Druhý bod</param>
		/// <returns>Uhol (v stupňoch), medzi dvoma bodmi.</returns>
		public static double AngleFromPoint( this Point firstPoint,
		                                     Point secondPoint ) {
			// The result is in degrees, from -180 to 180, rounded to 2 places. Angles grow toward
			// +Y, which points down on screen.
			return Math.Round( Math.Atan2( secondPoint.Y - firstPoint.Y, secondPoint.X - firstPoint.X ) * 57.29577951308232, 2 );
		}

		//--------------------------------------------------------------------------------------------------------------------------------
		/// <summary>
		/// Vypočíta vzdialenosť medzi dvoma bodmi (podľa Pytagorovej vety)
		/// </summary>
		/// <param name="p0">Prvý bod</param>
		/// <param name="p1">Druhý bod</param>
		/// <returns>Vzdialenosť medzi dvoma bodmi</returns>
		public static double Distance( this Point p0,
		                               Point p1 ) {
			double dx = p1.X - p0.X;
			double dy = p1.Y - p0.Y;
			return Math.Sqrt(dx * dx + dy * dy);
		}

		//--------------------------------------------------------------------------------------------------------------------------------
		/// <summary>
		/// Nájde stred zvolenej skupiny bodov
		/// </summary>
		/// <param name="points">Skupina bodov</param>
		/// <returns>Bod uprostred skupiny bodov</returns>
		public static Point Center( this Point[] points ) {
			var xAcc = points.Sum(p => p.X);
			var yAcc = points.Sum(p => p.Y);
			// An empty array gives 0/0, so both coordinates are NaN. A null array throws from Sum.
			return new Point(xAcc / points.Length, yAcc / points.Length);
		}
	}
}
