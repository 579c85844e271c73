/*
 * Keeps a fixed table of named web colors and answers lookups in both directions, by name to
 * "#RRGGBB" text or to a packed integer, and back from either form to the name. The static
 * constructor fills the string table first, then derives the integer table and the sorted name
 * list from it, so all three hold the same set of names. Every lookup method returns a sentinel
 * instead of throwing when the key is absent: null for names and strings, Int32.MinValue for
 * integers.
 */
using System;
using System.Collections.Generic;

using TuyaSmart.Util;

namespace HSPI_RendarenTuya
{
	public static class Colors
	{
		// Source: https://www.w3schools.com/colors/colors_names.asp
		private static readonly BiDirectionalDictionary<string, string> colorsStrings;
		/// <summary>
		/// Maps the same names to the numeric RGB value, built from colorsStrings; its Reverse side
		/// serves IntToColor.
		/// </summary>
		private static readonly BiDirectionalDictionary<string, int> colorsIntegers;
		/// <summary>
		/// Holds the names in sorted order, built once and handed out by ColorNames.
		/// </summary>
		private static readonly IList<string> colorNames;

		/// <summary>
		/// Runs once before the class is first used; the string table must be complete before the
		/// loop below reads it, or the integer table and name list would miss entries.
		/// </summary>
		static Colors()
		{
			colorsStrings = new BiDirectionalDictionary<string, string>();
			colorsStrings.Add("AliceBlue","#F0F8FF");
			colorsStrings.Add("AntiqueWhite","#FAEBD7");
			colorsStrings.Add("Aqua","#00FFFF");
			colorsStrings.Add("Aquamarine","#7FFFD4");
			colorsStrings.Add("Azure","#F0FFFF");
			colorsStrings.Add("Beige","#F5F5DC");
			colorsStrings.Add("Bisque","#FFE4C4");
			colorsStrings.Add("Black","#000000");
			colorsStrings.Add("BlanchedAlmond","#FFEBCD");
			colorsStrings.Add("Blue","#0000FF");
			colorsStrings.Add("BlueViolet","#8A2BE2");
			colorsStrings.Add("Brown","#A52A2A");
			colorsStrings.Add("BurlyWood","#DEB887");
			colorsStrings.Add("CadetBlue","#5F9EA0");
			colorsStrings.Add("Chartreuse","#7FFF00");
			colorsStrings.Add("Chocolate","#D2691E");
			colorsStrings.Add("Coral","#FF7F50");
			colorsStrings.Add("CornflowerBlue","#6495ED");
			colorsStrings.Add("Cornsilk","#FFF8DC");
			colorsStrings.Add("Crimson","#DC143C");
			// Cyan is stored as "#00FFFE" and Fuchsia as "#FF00FE", one below Aqua and Magenta in
			// the blue byte, so each of those pairs has distinct values in both reverse lookups.
			colorsStrings.Add("Cyan","#00FFFE");
			colorsStrings.Add("DarkBlue","#00008B");
			colorsStrings.Add("DarkCyan","#008B8B");
			colorsStrings.Add("DarkGoldenRod","#B8860B");
			colorsStrings.Add("DarkGray","#A9A9A9");
			colorsStrings.Add("DarkGreen","#006400");
			colorsStrings.Add("DarkKhaki","#BDB76B");
			colorsStrings.Add("DarkMagenta","#8B008B");
			colorsStrings.Add("DarkOliveGreen","#556B2F");
			colorsStrings.Add("Darkorange","#FF8C00");
			colorsStrings.Add("DarkOrchid","#9932CC");
			colorsStrings.Add("DarkRed","#8B0000");
			colorsStrings.Add("DarkSalmon","#E9967A");
			colorsStrings.Add("DarkSeaGreen","#8FBC8F");
			colorsStrings.Add("DarkSlateBlue","#483D8B");
			colorsStrings.Add("DarkSlateGray","#2F4F4F");
			colorsStrings.Add("DarkTurquoise","#00CED1");
			colorsStrings.Add("DarkViolet","#9400D3");
			colorsStrings.Add("DeepPink","#FF1493");
			colorsStrings.Add("DeepSkyBlue","#00BFFF");
			colorsStrings.Add("DimGray","#696969");
			colorsStrings.Add("DodgerBlue","#1E90FF");
			colorsStrings.Add("FireBrick","#B22222");
			colorsStrings.Add("FloralWhite","#FFFAF0");
			colorsStrings.Add("ForestGreen","#228B22");
			colorsStrings.Add("Fuchsia","#FF00FE");
			colorsStrings.Add("Gainsboro","#DCDCDC");
			colorsStrings.Add("GhostWhite","#F8F8FF");
			colorsStrings.Add("Gold","#FFD700");
			colorsStrings.Add("GoldenRod","#DAA520");
			colorsStrings.Add("Gray","#808080");
			colorsStrings.Add("Green","#008000");
			colorsStrings.Add("GreenYellow","#ADFF2F");
			colorsStrings.Add("HoneyDew","#F0FFF0");
			colorsStrings.Add("HotPink","#FF69B4");
			colorsStrings.Add("IndianRed","#CD5C5C");
			colorsStrings.Add("Indigo","#4B0082");
			colorsStrings.Add("Ivory","#FFFFF0");
			colorsStrings.Add("Khaki","#F0E68C");
			colorsStrings.Add("Lavender","#E6E6FA");
			colorsStrings.Add("LavenderBlush","#FFF0F5");
			colorsStrings.Add("LawnGreen","#7CFC00");
			colorsStrings.Add("LemonChiffon","#FFFACD");
			colorsStrings.Add("LightBlue","#ADD8E6");
			colorsStrings.Add("LightCoral","#F08080");
			colorsStrings.Add("LightCyan","#E0FFFF");
			colorsStrings.Add("LightGoldenRodYellow","#FAFAD2");
			colorsStrings.Add("LightGrey","#D3D3D3");
			colorsStrings.Add("LightGreen","#90EE90");
			colorsStrings.Add("LightPink","#FFB6C1");
			colorsStrings.Add("LightSalmon","#FFA07A");
			colorsStrings.Add("LightSeaGreen","#20B2AA");
			colorsStrings.Add("LightSkyBlue","#87CEFA");
			colorsStrings.Add("LightSlateGray","#778899");
			colorsStrings.Add("LightSteelBlue","#B0C4DE");
			colorsStrings.Add("LightYellow","#FFFFE0");
			colorsStrings.Add("Lime","#00FF00");
			colorsStrings.Add("LimeGreen","#32CD32");
			colorsStrings.Add("Linen","#FAF0E6");
			colorsStrings.Add("Magenta","#FF00FF");
			colorsStrings.Add("Maroon","#800000");
			colorsStrings.Add("MediumAquaMarine","#66CDAA");
			colorsStrings.Add("MediumBlue","#0000CD");
			colorsStrings.Add("MediumOrchid","#BA55D3");
			colorsStrings.Add("MediumPurple","#9370D8");
			colorsStrings.Add("MediumSeaGreen","#3CB371");
			colorsStrings.Add("MediumSlateBlue","#7B68EE");
			colorsStrings.Add("MediumSpringGreen","#00FA9A");
			colorsStrings.Add("MediumTurquoise","#48D1CC");
			colorsStrings.Add("MediumVioletRed","#C71585");
			colorsStrings.Add("MidnightBlue","#191970");
			colorsStrings.Add("MintCream","#F5FFFA");
			colorsStrings.Add("MistyRose","#FFE4E1");
			colorsStrings.Add("Moccasin","#FFE4B5");
			colorsStrings.Add("NavajoWhite","#FFDEAD");
			colorsStrings.Add("Navy","#000080");
			colorsStrings.Add("OldLace","#FDF5E6");
			colorsStrings.Add("Olive","#808000");
			colorsStrings.Add("OliveDrab","#6B8E23");
			colorsStrings.Add("Orange","#FFA500");
			colorsStrings.Add("OrangeRed","#FF4500");
			colorsStrings.Add("Orchid","#DA70D6");
			colorsStrings.Add("PaleGoldenRod","#EEE8AA");
			colorsStrings.Add("PaleGreen","#98FB98");
			colorsStrings.Add("PaleTurquoise","#AFEEEE");
			colorsStrings.Add("PaleVioletRed","#D87093");
			colorsStrings.Add("PapayaWhip","#FFEFD5");
			colorsStrings.Add("PeachPuff","#FFDAB9");
			colorsStrings.Add("Peru","#CD853F");
			colorsStrings.Add("Pink","#FFC0CB");
			colorsStrings.Add("Plum","#DDA0DD");
			colorsStrings.Add("PowderBlue","#B0E0E6");
			colorsStrings.Add("Purple","#800080");
			colorsStrings.Add("Red","#FF0000");
			colorsStrings.Add("RosyBrown","#BC8F8F");
			colorsStrings.Add("RoyalBlue","#4169E1");
			colorsStrings.Add("SaddleBrown","#8B4513");
			colorsStrings.Add("Salmon","#FA8072");
			colorsStrings.Add("SandyBrown","#F4A460");
			colorsStrings.Add("SeaGreen","#2E8B57");
			colorsStrings.Add("SeaShell","#FFF5EE");
			colorsStrings.Add("Sienna","#A0522D");
			colorsStrings.Add("Silver","#C0C0C0");
			colorsStrings.Add("SkyBlue","#87CEEB");
			colorsStrings.Add("SlateBlue","#6A5ACD");
			colorsStrings.Add("SlateGray","#708090");
			colorsStrings.Add("Snow","#FFFAFA");
			colorsStrings.Add("SpringGreen","#00FF7F");
			colorsStrings.Add("SteelBlue","#4682B4");
			colorsStrings.Add("Tan","#D2B48C");
			colorsStrings.Add("Teal","#008080");
			colorsStrings.Add("Thistle","#D8BFD8");
			colorsStrings.Add("Tomato","#FF6347");
			colorsStrings.Add("Turquoise","#40E0D0");
			colorsStrings.Add("Violet","#EE82EE");
			colorsStrings.Add("Wheat","#F5DEB3");
			colorsStrings.Add("White","#FFFFFF");
			colorsStrings.Add("WhiteSmoke","#F5F5F5");
			colorsStrings.Add("Yellow","#FFFF00");
			colorsStrings.Add("YellowGreen","#9ACD32");

			colorsIntegers = new BiDirectionalDictionary<string, int>();
			foreach (KeyValuePair<string, string> kvp in colorsStrings)
			{
				// Drops the leading '#' so the base-16 parse sees only the six hex digits.
				string hexString = kvp.Value.Substring(1);
				// For example "#FF0000" becomes "FF0000", which parses to 16711680; every value
				// falls in 0 to 16777215.
				colorsIntegers.Add(kvp.Key, Convert.ToInt32(hexString, 16));
			}

			List<string> names = new List<string>(colorsStrings.Keys);
			// Sorts with the default string comparer, so the order is alphabetical rather than the
			// insertion order above.
			names.Sort();
			// The read-only wrapper stops callers from adding or removing names through the
			// returned list.
			colorNames = names.AsReadOnly();
		}

		/// <summary>
		/// Returns the hex text for a known name, for example "Red" gives "#FF0000"; an unknown
		/// name gives null.
		/// </summary>
		public static string ColorToRgb(string colorName)
		{
			if (colorsStrings.ContainsKey(colorName))
			{
				return colorsStrings[colorName];
			}
			return null;
		}

		/// <summary>
		/// Returns the packed RGB value, for example "Blue" gives 255; Int32.MinValue marks an
		/// unknown name, because no real color value is negative.
		/// </summary>
		public static int ColorToInteger(string colorName)
		{
			if (colorsIntegers.ContainsKey(colorName))
			{
				return colorsIntegers[colorName];
			}
			return Int32.MinValue;
		}

		/// <summary>
		/// Looks up the name by its text, so the argument must match the stored "#RRGGBB" form, for
		/// example "#FF0000" gives "Red"; anything not in the table gives null.
		/// </summary>
		public static string RgbToColor(string rgb)
		{
			if (colorsStrings.Reverse.ContainsKey(rgb))
			{
				return colorsStrings.Reverse[rgb];
			}
			return null;
		}

		/// <summary>
		/// Reverse of ColorToInteger, for example 16711680 gives "Red"; a value with no named color
		/// gives null.
		/// </summary>
		public static string IntToColor(int intValue)
		{
			if (colorsIntegers.Reverse.ContainsKey(intValue))
			{
				return colorsIntegers.Reverse[intValue];
			}
			return null;
		}

		/// <summary>
		/// Returns the same shared read-only list on every call rather than building a new one.
		/// </summary>
		public static IList<string> ColorNames()
		{
			return colorNames;
		}
	}
}
