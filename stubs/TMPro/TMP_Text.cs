// Stand-in for TextMeshPro's TMP_Text and TextMeshProUGUI: text and its settings are kept, preferred sizes are measured, nothing is drawn.
using System.Text;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
	public enum HorizontalAlignmentOptions
	{
		Left = 1,
		Center = 2,
		Right = 4,
		Justified = 8,
		Flush = 16,
		Geometry = 32
	}

	public enum VerticalAlignmentOptions
	{
		Top = 256,
		Middle = 512,
		Bottom = 1024,
		Baseline = 2048,
		Geometry = 4096,
		Capline = 8192
	}

	/// <summary>A horizontal value ORed with a vertical one.</summary>
	public enum TextAlignmentOptions
	{
		TopLeft = 257,
		Top = 258,
		TopRight = 260,
		Left = 513,
		Center = 514,
		Right = 516,
		BottomLeft = 1025,
		Bottom = 1026,
		BottomRight = 1028,
		MidlineLeft = 4097
	}

	public abstract class TMP_Text : MaskableGraphic
	{
		public virtual string text { get; set; } = "";
		public TMP_FontAsset font { get; set; }
		public Material fontSharedMaterial { get; set; }
		public float fontSize { get; set; } = 36f;
		public float fontSizeMin { get; set; }
		public float fontSizeMax { get; set; } = 72f;
		public bool enableAutoSizing { get; set; }
		public bool enableKerning { get; set; } = true;
		public Vector4 margin { get; set; }
		public HorizontalAlignmentOptions horizontalAlignment { get; set; } = HorizontalAlignmentOptions.Left;
		public VerticalAlignmentOptions verticalAlignment { get; set; } = VerticalAlignmentOptions.Top;

		public TextAlignmentOptions alignment
		{
			get => (TextAlignmentOptions)((int)horizontalAlignment | (int)verticalAlignment);
			set
			{
				horizontalAlignment = (HorizontalAlignmentOptions)((int)value & 0xFF);
				verticalAlignment = (VerticalAlignmentOptions)((int)value & 0xFF00);
			}
		}

		public float alpha
		{
			get => color.a;
			set
			{
				var c = color;
				color = new Color(c.r, c.g, c.b, value);
			}
		}

		float layoutSize => enableAutoSizing ? fontSizeMax : fontSize;

		/// <summary>Width of the text on unwrapped lines, plus the side margins.</summary>
		public float preferredWidth => TextMetrics.Measure(text, layoutSize, 0f).x + margin.x + margin.z;

		/// <summary>Height of the text wrapped at the rect's inner width, plus the top and bottom margins.</summary>
		public float preferredHeight
		{
			get
			{
				float width = transform is RectTransform rt ? rt.rect.width - margin.x - margin.z : 0f;
				return TextMetrics.Measure(text, layoutSize, width).y + margin.y + margin.w;
			}
		}

		public Vector2 GetPreferredValues(string text, float width, float height) => TextMetrics.Measure(text, layoutSize, float.IsInfinity(width) ? 0f : width);

		public void SetText(string sourceText) => text = sourceText;

		public void SetText(StringBuilder sourceText) => text = sourceText.ToString();
	}

	public class TextMeshProUGUI : TMP_Text
	{
	}
}
