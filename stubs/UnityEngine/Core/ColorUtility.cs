// Stand-in for Unity's ColorUtility and ScreenCapture: HTML colour parsing for real; a screen capture is a blank PNG of the screen's size.
using System.Globalization;

namespace UnityEngine
{
	public static class ColorUtility
	{
		/// <summary>Parses #RGB, #RGBA, #RRGGBB, #RRGGBBAA and the basic colour names; false (and clear) otherwise.</summary>
		public static bool TryParseHtmlString(string htmlString, out Color color)
		{
			color = default;
			if (string.IsNullOrEmpty(htmlString))
			{
				return false;
			}
			string s = htmlString.Trim();
			if (s[0] != '#')
			{
				s = Named(s.ToLowerInvariant());
				if (s == null)
				{
					return false;
				}
			}
			string hex = s.Substring(1);
			if (hex.Length == 3 || hex.Length == 4)
			{
				hex = string.Concat(System.Array.ConvertAll(hex.ToCharArray(), c => new string(c, 2)));
			}
			if ((hex.Length != 6 && hex.Length != 8) || !uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint v))
			{
				return false;
			}
			if (hex.Length == 6)
			{
				v = (v << 8) | 0xFF;
			}
			color = new Color32((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v);
			return true;
		}

		static string Named(string name)
		{
			switch (name)
			{
				case "red": return "#ff0000";
				case "cyan": case "aqua": return "#00ffff";
				case "blue": return "#0000ff";
				case "darkblue": return "#0000a0";
				case "lightblue": return "#add8e6";
				case "purple": return "#800080";
				case "yellow": return "#ffff00";
				case "lime": return "#00ff00";
				case "fuchsia": case "magenta": return "#ff00ff";
				case "white": return "#ffffff";
				case "silver": return "#c0c0c0";
				case "grey": case "gray": return "#808080";
				case "black": return "#000000";
				case "orange": return "#ffa500";
				case "brown": return "#a52a2a";
				case "maroon": return "#800000";
				case "green": return "#008000";
				case "olive": return "#808000";
				case "navy": return "#000080";
				case "teal": return "#008080";
				default: return null;
			}
		}
	}

	public static class ScreenCapture
	{
		public static void CaptureScreenshot(string filename, int superSize) => Png.WriteBlankScreenshot(filename, superSize);
	}
}
