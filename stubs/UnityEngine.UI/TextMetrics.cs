// Stand-in for Unity's TextGenerator and TextGenerationSettings, with the text measure the UI text stand-ins share.
using System;

namespace UnityEngine
{
	public struct TextGenerationSettings
	{
		public Font font;
		public int fontSize;
		public Vector2 generationExtents;
	}

	public class TextGenerator
	{
		/// <summary>Height of the text wrapped at the settings' extents width.</summary>
		public float GetPreferredHeight(string str, TextGenerationSettings settings) => UI.TextMetrics.Measure(str, settings.fontSize, settings.generationExtents.x).y;
	}
}

namespace UnityEngine.UI
{
	/// <summary>
	/// No font is rasterized, so text is measured with a fixed advance of half the font size per
	/// character and lines 1.2 font sizes high, wrapping words at maxWidth when it is positive.
	/// </summary>
	internal static class TextMetrics
	{
		internal static Vector2 Measure(string text, float fontSize, float maxWidth)
		{
			if (string.IsNullOrEmpty(text))
			{
				return Vector2.zero;
			}
			float advance = fontSize * 0.5f, widest = 0f;
			int lines = 0;
			foreach (var paragraph in text.Split('\n'))
			{
				float width = 0f;
				lines++;
				foreach (var word in paragraph.Split(' '))
				{
					float wordWidth = word.Length * advance;
					if (maxWidth > 0f && width > 0f && width + advance + wordWidth > maxWidth)
					{
						widest = Math.Max(widest, width);
						lines++;
						width = wordWidth;
					}
					else
					{
						width += width > 0f ? advance + wordWidth : wordWidth;
					}
				}
				widest = Math.Max(widest, width);
			}
			return new Vector2(widest, lines * fontSize * 1.2f);
		}
	}
}
