using Welremex;
using ColonySurvival.Client.UI;
using Shared;
using Shared.Networking;
using UnityEngine;
using UnityEngine.UI;

namespace NetworkUI.Items
{
	/// <summary>
	/// Represents an icon for an item type to be displayed as a GUI block.
	/// </summary>
	/// <remarks>
	/// The block will always be cubical (as all rendered item icons appear to be) so any given size or width is interpreted as the width only.
	/// </remarks>
	public class ItemIcon : IItem
	{
		/// <summary>
		/// The index of the item to display.
		/// </summary>
		public ushort ItemIndex;

		/// <summary>
		/// Size will be used for both, width and height of the icon.
		/// </summary>
		/// <remarks>
		/// 0 for full size.
		/// </remarks>
		public int Size;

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
		
		public bool ShowTooltip;

		/// <summary>
		/// Tooltips default to on even for instances built empty and then filled by Deserialize,
		/// which overwrites the flag anyway.
		/// </summary>
		public ItemIcon() { ShowTooltip = true; }
		
		/// <summary>
		/// Initializes a new instance of the <see cref="ItemIcon"/> class.
		/// </summary>
		/// <param name="itemIndex">Index of the item to display.</param>
		/// <param name="size">Size of the icon (width and height)</param>
		public ItemIcon(ushort itemIndex, int size) : this(itemIndex, size, 0f, 0f)
		{
			
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="ItemIcon"/> class.
		/// </summary>
		/// <param name="itemName"></param>
		/// <param name="size"></param>
		public ItemIcon(string itemName, int size) : this(ItemTypes.IndexLookup.GetIndex(itemName), size)
		{
			
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="ItemIcon"/> class.
		/// </summary>
		public ItemIcon(ushort itemIndex, int size = 64, float insetLeft = 0f, float insetTop = 0f)
		{
			ItemIndex = itemIndex;
			Size = size;
			InsetLeft = insetLeft;
			InsetTop = insetTop;
			ShowTooltip = true;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="ItemIcon"/> class.
		/// </summary>
		public ItemIcon(string itemName, int size = 64, float insetLeft = 0f, float insetTop = 0f)
			: this(ItemTypes.IndexLookup.GetIndex(itemName), size, insetLeft, insetTop)
		{

		}

		/// <summary>
		/// Size goes before the item index on the wire; Deserialize must read them in the same
		/// order.
		/// </summary>
		public void Serialize(ByteBuilder b)
		{
			b.Write((byte) ENetworkBlockType.ItemIcon);
			b.WriteVariable(Size);
			b.WriteVariable(ItemIndex);
			b.Write(InsetLeft);
			b.Write(InsetTop);
			b.Write(ShowTooltip);
		}

		/// <summary>
		/// Mirrors Serialize: size, item index, insets, tooltip flag. The block-type byte is read
		/// by the caller.
		/// </summary>
		public ItemIcon Deserialize(ByteReader reader)
		{
			Size = reader.ReadVariableInt();
			ItemIndex = reader.ReadVariableUShort();
			InsetLeft = reader.ReadF32();
			InsetTop = reader.ReadF32();
			ShowTooltip = reader.ReadBool();
			return this;
		}

		public SpawnResult Spawn(NetworkMenu rootMenu, RectTransform parent, float insetTop, float insetLeft, float maxWidth)
		{
			insetLeft += InsetLeft;
			insetTop += InsetTop;
			// The adjusted width becomes both sides of the icon, so the block stays square even
			// when Size is 0 and the icon fills the available width.
			maxWidth = CommonMethods.GetAdjustedWidth(parent, maxWidth, Size);

			GameObject itemIconObject = new GameObject("itemicon",
				new System.Type[] {typeof(RectTransform), typeof(CanvasRenderer), typeof(RawImage)});
			Texture icon = ItemTypesClient.GetIconByType(ItemIndex);

			RawImage rawImage = itemIconObject.GetComponent<RawImage>();
			rawImage.texture = icon;

			// The tooltip is told the item index so hovering shows that item's details.
			if (ShowTooltip)
			{
				var tooltip = itemIconObject.AddComponent<NetworkUITooltip>();
				tooltip.IconType = ItemIndex;
				tooltip.TooltipHoverType = ETooltipHoverType.Item;
			}
			RectTransform rectTransform = itemIconObject.GetComponent<RectTransform>();
			// The object is built free-standing and only then parented, unlike the prefab-based
			// elements that are instantiated under the parent directly.
			rectTransform.SetParent(parent, false);
			CommonMethods.SetInsetAndSize(rectTransform, insetLeft, insetTop, maxWidth, maxWidth);

			// The reported height equals the width, matching the square icon.
			return new SpawnResult(maxWidth);
		}
	}
}
