/*
 * Describes a table item in a networked menu: a sized, colored panel with an optional header item
 * and a list of row items, each of which is itself an IItem. Serialize writes the layout fields, a
 * presence flag with the header, then the row count and each row. Every nested item writes its own
 * type byte. Deserialize reads these back, building nested items through
 * NetworkMenu.DeserializeItem. Spawn sizes and places the table prefab, then hands the inner
 * layout to its TableMonobehaviour.
 */
using System.Collections.Generic;
using Welremex;
using UnityEngine;
using UnityEngine.UI;

namespace NetworkUI.Items
{
	/// <summary>
	/// A table with optional header and specific number of rows.
	/// </summary>
	public class Table : IItem
	{
		/// <summary>
		/// The width of the table.
		/// </summary>
		/// <remarks>
		/// 0 for full size.
		/// </remarks>
		public int Width;

		/// <summary>
		/// The height of the table.
		/// </summary>
		public int Height;

		public float ExternalMarginHorizontal;

		public float ExternalMarginVertical;

		public float InternalMarginHorizontal;

		public float InternalMarginVertical;

		public float MarginBetweenRows;

		public Color32 BackgroundColor;

		public bool AutoExpandHeight;

		public IItem Header;

		public List<IItem> Rows;
		
		/// <summary>
		/// Constructor for a networking table.
		/// </summary>
		public Table(int width, int height)
		{
			Width = width;
			Height = height;
			BackgroundColor = new Color32(160, 152, 149, 255);
			ExternalMarginHorizontal = 4f;
			ExternalMarginVertical = 4f;
			InternalMarginHorizontal = 4f;
			InternalMarginVertical = 4f;
			MarginBetweenRows = 2f;
			AutoExpandHeight = true;
		}

		public static Color32 HEADER_COLOR = new Color32(83, 71, 64, 255);

		public static Color32 ITEM_BG_COLOR = new Color32(102, 102, 102, 255);

		public void Serialize(ByteBuilder b)
		{
			b.Write((byte) ENetworkBlockType.Table);
			b.WriteVariable(Width);
			b.WriteVariable(Height);
			b.Write(ExternalMarginHorizontal);
			b.Write(ExternalMarginVertical);
			b.Write(InternalMarginHorizontal);
			b.Write(InternalMarginVertical);
			b.Write(MarginBetweenRows);
			b.Write(BackgroundColor);
			b.Write(AutoExpandHeight);
			
			// The presence flag lets Deserialize skip the header, so a null header is written as a
			// single false.
			b.Write(Header != null);
			if (Header != null)
			{
				Header.Serialize(b);
			}

			// A null Rows list is written as zero rows, so Deserialize always produces a list,
			// which may be empty.
			b.WriteVariable(Rows?.Count ?? 0);
			if (Rows != null && Rows.Count > 0)
			{
				for (var i = 0; i < Rows.Count; i++)
				{
					Rows[i].Serialize(b);
				}
			}
		}

		public Table Deserialize(ByteReader r)
		{
			Width = r.ReadVariableInt();
			Height = r.ReadVariableInt();
			ExternalMarginHorizontal = r.ReadF32();
			ExternalMarginVertical = r.ReadF32();
			InternalMarginHorizontal = r.ReadF32();
			InternalMarginVertical = r.ReadF32();
			MarginBetweenRows = r.ReadF32();
			BackgroundColor = r.ReadColor32();
			AutoExpandHeight = r.ReadBool();
			
			if (r.ReadBool())
			{
				// The header's own type byte is read here and decides which item type is built.
				Header = NetworkMenu.DeserializeItem((ENetworkBlockType) r.ReadU8(), r);
			}

			int rowCount = r.ReadVariableInt();
			Rows = new List<IItem>(rowCount);
			for (int i = 0; i < rowCount; i++)
			{
				Rows.Add(NetworkMenu.DeserializeItem((ENetworkBlockType) r.ReadU8(), r));
			}
			return this;
		}
		
		public const float SCROLL_BAR_WIDTH = 17f;

		private static GameObject PrefabTable;

		public SpawnResult Spawn(NetworkMenu rootMenu, RectTransform parent, float insetTop, float insetSide, float maxWidth)
		{
			if (PrefabTable == null)
			{
				PrefabTable = UnityEngine.Resources.Load<GameObject>("NetworkTable");
			}

			// A non-positive Width means full width minus both outer margins. For example, an
			// internal parent width of 400 with a margin of 4 gives 392.
			float width = Width;
			if (width <= 0f)
			{
				width = CommonMethods.GetWidthInternal(parent) - ExternalMarginHorizontal * 2f;
			}

			if (maxWidth <= 0f)
			{
				maxWidth = CommonMethods.GetWidthInternal(parent);
			}

			maxWidth -= ExternalMarginHorizontal * 2f;

			// With AutoExpandHeight, the limit grows by the scroll bar width. For example,
			// maxWidth 300 with margins of 4 becomes 292 + 17 = 309 before width is clamped to it.
			if (AutoExpandHeight)
			{
				maxWidth += SCROLL_BAR_WIDTH;
			}

			width = Mathf.Min(width, maxWidth);

			var prefab = UnityEngine.Object.Instantiate(PrefabTable, parent);
			prefab.GetComponent<Image>().color = BackgroundColor;
			CommonMethods.SetInsetAndSize(prefab.GetComponent<RectTransform>(),
				insetSide + ExternalMarginHorizontal, insetTop + ExternalMarginVertical, width, Height);
			
			// The returned height is whatever TableMonobehaviour.Set reports, plus the outer
			// vertical margin above and below the table.
			return new SpawnResult(prefab.GetComponent<TableMonobehaviour>().Set(rootMenu, this).Height + (ExternalMarginVertical * 2f));
		}
	}
}
