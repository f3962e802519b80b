/*
 * Three unrelated helpers share no state and need no call order. One checks registry keys under
 * HKLM to pick an executable name, one is an integer point struct that converts implicitly to and
 * from System.Drawing.Point, and one maps integer indexes to hex color strings in a static lookup
 * table.
 */
using System.Collections.Generic;
using Microsoft.Win32;

namespace DravoVo.Utils
{
	public class SkypeUtils
	{
		/// <summary>
		/// Determines which Skype.exe to look for.
		/// This uses HKLM and not HKCU since SMART is installed via msi (and thus not per-user)
		/// Returns null if neither can be found.
		/// </summary>
		public static string GetSkypeExeName()
		{
			// OpenSubKey returns null when the key is absent, so a non-null result only proves the
			// key exists. This key is checked first, so when both keys are present "Lync.exe"
			// wins.
			if (Registry.LocalMachine.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\App Paths\\Lync.exe") != null)
			{
				return "Lync.exe";
			}

			// Reached only when the first key is missing; the second key is tested the same way.
			if (Registry.LocalMachine.OpenSubKey("Software\\Classes\\skype\\shell\\open\\command") != null)
			{
				return "Skype.exe";
			}
			// Neither key exists, so callers must handle a null name.
			return null;
		}
	}

	/// <summary>
	/// Holds two int coordinates, X then Y, and copies them field by field in both conversions.
	/// </summary>
	public struct POINT
	{
		public int X;
		public int Y;

		public POINT(int x, int y)
		{
			this.X = x;
			this.Y = y;
		}

		/// <summary>
		/// Both conversions are implicit, so a POINT can be passed wherever a System.Drawing.Point
		/// is expected, and the other way round, without a cast.
		/// </summary>
		public static implicit operator System.Drawing.Point(POINT p)
		{
			return new System.Drawing.Point(p.X, p.Y);
		}

		public static implicit operator POINT(System.Drawing.Point p)
		{
			return new POINT(p.X, p.Y);
		}
	}

	public class ColorMap
	{
		/// <summary>
		/// Keys run 0 through 140 with no gaps, plus 255; the values are "#RRGGBB" strings, and
		/// some values appear under more than one key.
		/// </summary>
		public static Dictionary<int, string> colorMap = new Dictionary<int, string>
				{
					{0, "#F0F8FF"},
					{1, "#FAEBD7"},
					{2, "#00FFFF"},
					{3, "#7FFFD4"},
					{4, "#F0FFFF"},
					{5, "#F5F5DC"},
					{6, "#FFE4C4"},
					{7, "#000000"},
					{8, "#FFEBCD"},
					{9, "#0000FF"},
					{10, "#8A2BE2"},
					{11, "#A52A2A"},
					{12, "#DEB887"},
					{13, "#5F9EA0"},
					{14, "#7FFF00"},
					{15, "#D2691E"},
					{16, "#FF7F50"},
					{17, "#6495ED"},
					{18, "#FFF8DC"},
					{19, "#DC143C"},
					{20, "#00FFFF"},
					{21, "#00008B"},
					{22, "#008B8B"},
					{23, "#B8860B"},
					{24, "#A9A9A9"},
					{25, "#006400"},
					{26, "#BDB76B"},
					{27, "#8B008B"},
					{28, "#556B2F"},
					{29, "#FF8C00"},
					{30, "#9932CC"},
					{31, "#8B0000"},
					{32, "#E9967A"},
					{33, "#8FBC8F"},
					{34, "#483D8B "},
					{35, "#2F4F4F"},
					{36, "#00CED1"},
					{37, "#9400D3"},
					{38, "#FF1493"},
					{39, "#00BFFF"},
					{40, "#696969"},
					{41, "#1E90FF"},
					{42, "#B22222"},
					{43, "#FFFAF0"},
					{44, "#228B22"},
					{45, "#FF00FF"},
					{46, "#DCDCDC"},
					{47, "#F8F8FF"},
					{48, "#FFD700"},
					{49, "#DAA520"},
					{50, "#808080"},
					{51, "#008000"},
					{52, "#ADFF2F"},
					{53, "#F0FFF0"},
					{54, "#FF69B4"},
					{55, "#CD5C5C"},
					{56, "#4B0082"},
					{57, "#FFFFF0"},
					{58, "#F0E68C"},
					{59, "#E6E6FA"},
					{60, "#FFF0F5"},
					{61, "#7CFC00"},
					{62, "#FFFACD"},
					{63, "#ADD8E6"},
					{64, "#F08080"},
					{65, "#E0FFFF"},
					{66, "#FAFAD2"},
					{67, "#D3D3D3"},
					{68, "#90EE90"},
					{69, "#FFB6C1"},
					{70, "#FFA07A"},
					{71, "#20B2AA"},
					{72, "#87CEFA"},
					{73, "#778899"},
					{74, "#B0C4DE"},
					{75, "#FFFFE0"},
					{76, "#00FF00"},
					{77, "#32CD32"},
					{78, "#FAF0E6"},
					{79, "#FF00FF"},
					{80, "#800000"},
					{81, "#66CDAA"},
					{82, "#0000CD"},
					{83, "#BA55D3"},
					{84, "#9370DB"},
					{85, "#3CB371"},
					{86, "#7B68EE"},
					{87, "#00FA9A"},
					{88, "#48D1CC"},
					{89, "#C71585"},
					{90, "#191970"},
					{91, "#F5FFFA "},
					{92, "#FFE4E1"},
					{93, "#FFE4B5"},
					{94, "#FFDEAD"},
					{95, "#000080"},
					{96, "#FDF5E6"},
					{97, "#808000"},
					{98, "#6B8E23"},
					{99, "#FFA500"},
					{100, "#FF4500"},
					{101, "#DA70D6"},
					{102, "#EEE8AA"},
					{103, "#98FB98"},
					{104, "#AFEEEE"},
					{105, "#DB7093"},
					{106, "#FFEFD5"},
					{107, "#FFDAB9"},
					{108, "#CD853F"},
					{109, "#FFC0CB"},
					{110, "#DDA0DD"},
					{111, "#B0E0E6"},
					{112, "#800080"},
					{113, "#663399"},
					{114, "#FF0000"},
					{115, "#BC8F8F"},
					{116, "#4169E1"},
					{117, "#8B4513"},
					{118, "#FA8072"},
					{119, "#F4A460"},
					{120, "#2E8B57"},
					{121, "#FFF5EE"},
					{122, "#A0522D"},
					{123, "#C0C0C0"},
					{124, "#87CEEB"},
					{125, "#6A5ACD"},
					{126, "#708090"},
					{127, "#FFFAFA"},
					{128, "#00FF7F"},
					{129, "#4682B4"},
					{130, "#D2B48C"},
					{131, "#008080"},
					{132, "#D8BFD8"},
					{133, "#FF6347"},
					{134, "#40E0D0"},
					{135, "#EE82EE"},
					{136, "#F5DEB3"},
					{137, "#FFFFFF"},
					{138, "#F5F5F5"},
					{139, "#FFFF00"},
					{140, "#9ACD32"},
					{255,"#000000" }
				};
		
		/// <summary>
		/// Returns the table string for 0 to 140. For 141 and above it skips the lookup and returns
		/// "#000000", for example 200 falls to the final else.
		/// </summary>
		public static string GetColorFromIndex(int colorIndex)
		{
			// Default result for any index that never reaches the lookup.
			string colorResult = "#000000";
			if (colorIndex <= 140)
			{
				// A negative index also takes this branch; TryGetValue then finds no key and sets
				// colorResult to null, so null is returned.
				colorMap.TryGetValue(colorIndex, out colorResult);
			}
			else if (colorIndex > 254 && colorIndex < 256)
			{
				return colorResult;
			}
			else
			{
				return colorResult;
			}
			return colorResult;
		}
	}	

	
}
