using Welremex;
using UnityEngine;
using UnityEngine.UI;

namespace NetworkUI.Items
{
	/// <summary>
	/// Data for a horizontal separator (a line).
	/// </summary>
	public class Line : IItem
	{
		/// <summary>
		/// Height of the seperator.
		/// </summary>
		public int Height;

		/// <summary>
		/// Width of the seperator.
		/// </summary>
		/// <remarks>
		/// 0 for full size;
		/// </remarks>
		public int Width;

		/// <summary>
		/// Distinct color of the line.
		/// </summary>
		public Color Color;

		/// <summary>
		/// Space to this blocks left, in pixels.
		/// </summary>
		/// <remarks>
		/// 0 for "no space".
		/// </remarks>
		public float InsetLeft;

		/// <summary>
		/// Space to this block's top, in pixels.
		/// </summary>
		/// <remarks>
		/// 0 for "no space".
		/// </remarks>
		public float InsetTop;

		/// <summary>
		/// Space to this blocks bottom, in pixels.
		/// </summary>
		/// <remarks>
		/// 0 for "no space".
		/// </remarks>
		public float MarginBottom;

		public Line() { }

		/// <summary>
		/// Initializes a new instance of the <see cref="Line"/> class.
		/// </summary>
		// Left here for API BC.
		public Line(Color color, int height, int width, int marginHorizontal, int marginVertical)
			: this(color, height - marginVertical, width - marginHorizontal, marginHorizontal, marginVertical, marginVertical)
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="Line"/> class.
		/// </summary>
		public Line(Color color, int height = 4, int width = -1, float insetLeft = 0f, float insetTop = 0f,
			float marginBottom = 0f)
		{
			Color = color;
			Height = height;
			Width = width;
			InsetLeft = insetLeft;
			InsetTop = insetTop;
			MarginBottom = marginBottom;
		}

		/// <summary>
		/// Color is sent as four floats, red, green, blue, alpha, ahead of the sizes.
		/// </summary>
		public void Serialize(ByteBuilder b)
		{
			b.Write((byte) ENetworkBlockType.Line);
			b.Write(Color.r);
			b.Write(Color.g);
			b.Write(Color.b);
			b.Write(Color.a);
			b.WriteVariable(Width);
			b.WriteVariable(Height);
			b.Write(InsetLeft);
			b.Write(InsetTop);
			b.Write(MarginBottom);
		}

		public Line Deserialize(ByteReader reader)
		{
			Color = new Color(reader.ReadF32(), reader.ReadF32(), reader.ReadF32(), reader.ReadF32());
			Width = reader.ReadVariableInt();
			Height = reader.ReadVariableInt();
			InsetLeft = reader.ReadF32();
			InsetTop = reader.ReadF32();
			MarginBottom = reader.ReadF32();
			return this;
		}

		public SpawnResult Spawn(NetworkMenu rootMenu, RectTransform parent, float insetTop, float insetLeft, float maxWidth)
		{
			insetLeft += InsetLeft;
			insetTop += InsetTop;
			maxWidth = CommonMethods.GetAdjustedWidth(parent, maxWidth, Width);

			GameObject line = new GameObject("line",
				new System.Type[] {typeof(RectTransform), typeof(Image)});

			Image lineImage = line.GetComponent<Image>();
			lineImage.color = Color;
			RectTransform rectTransform = line.GetComponent<RectTransform>();
			rectTransform.SetParent(parent, false);
			CommonMethods.SetInsetAndSize(rectTransform, insetLeft, insetTop,
				maxWidth - insetLeft, Height);
			// The space taken is the line plus both margins, so a 4 high line with top inset 2 and
			// bottom margin 3 uses 9.
			return new SpawnResult(Height + InsetTop + MarginBottom);
		}
	}
}
