using Welremex;
using UnityEngine;
using UnityEngine.UI;

namespace NetworkUI.Items
{
	/// <summary>
	///     A networked label for static text.
	/// </summary>
	public class Label : IItem
	{
		/// <summary>
		///     The contents and styling of the label to show.
		/// </summary>
		public LabelData labelData;
		
		/// <summary>
		///     Width of the label.
		/// </summary>
		/// <remarks>
		///     0 for full size.
		/// </remarks>
		public int Width;

		/// <summary>
		///     Height of the label.
		/// </summary>
		public int Height;

		/// <summary>
		///     Space to this blocks left, in pixels.
		/// </summary>
		/// <remarks>
		///     0 for "no space".
		/// </remarks>
		public float InsetLeft;

		/// <summary>
		///     Space to this block's top, in pixels.
		/// </summary>
		/// <remarks>
		///     0 for "no space".
		/// </remarks>
		public float InsetTop;

		public Label() { }

		/// <summary>
		///     Initializes a new instance of the <see cref="Label" /> class.
		/// </summary>
		public Label(string labelData, int height) : this(labelData, height, 0f, 0f)
		{
		}

		public Label(LabelData labelData, int height) : this(labelData, height, 0f, 0f)
		{

		}

		/// <summary>
		///     Initializes a new instance of the <see cref="Label" /> class.
		/// </summary>
		public Label(string labelData, int height = -1, float insetLeft = 0f, float insetTop = 0f)
			: this(new LabelData(labelData, ELabelAlignment.Default, 16, LabelData.ELocalizationType.Sentence), height, insetLeft, insetTop)
		{

		}

		/// <summary>
		/// Initializes a new instance of the <see cref="Label"/> class.
		/// </summary>
		public Label(LabelData labelData, int height = -1, float insetLeft = 0f, float insetTop = 0f)
		{
			this.labelData = labelData;
			Height = height;
			InsetLeft = insetLeft;
			InsetTop = insetTop;
		}

		/// <summary>
		/// Label data is written first, before width and height; Deserialize reads in the same
		/// order.
		/// </summary>
		public void Serialize(ByteBuilder b)
		{
			b.Write((byte)ENetworkBlockType.Label);
			this.labelData.WriteTo(b);
			b.WriteVariable(Width);
			b.WriteVariable(Height);
			b.Write(InsetLeft);
			b.Write(InsetTop);
		}

		public Label Deserialize(ByteReader reader)
		{
			labelData = new LabelData(reader);
			Width = reader.ReadVariableInt();
			Height = reader.ReadVariableInt();
			InsetLeft = reader.ReadF32();
			InsetTop = reader.ReadF32();
			return this;
		}

		public SpawnResult Spawn(NetworkMenu rootMenu, RectTransform parent, float insetTop, float insetLeft, float maxWidth)
		{
			// code assumes that parent has Alignment Type set to UpperLeft. Thus is deducts the inset from the size and depending on the alignment locates the object precisely.
			maxWidth = CommonMethods.GetAdjustedWidth(parent, maxWidth, Width);

			// Width == 0 is passed as the last flag, so a full-size label is treated differently
			// from one with a fixed width.
			SpawnResult result = CommonMethods.CreateLabel(
				rootMenu.TextColor,
				labelData,
				parent,
				insetTop + InsetTop,
				insetLeft + InsetLeft,
				Height,
				maxWidth - InsetLeft,
				Width == 0
				).Item2;
			// Adding the top inset keeps the next element from overlapping this label.
			result.Height += InsetTop; // Take top inset into account.
			return result;
		}
	}
}
