using Newtonsoft.Json.Linq;
using Welremex;
using UnityEngine;

namespace NetworkUI.Items
{
	public class ToggleNoLabel : IItem
	{
		/// <summary>
		///		Value to be used to determine status of the panel.
		/// </summary>
		public string StorageIndexer;

		/// <summary>
		///		Size of the toggle box.
		/// </summary>
		public int Size;

		/// <summary>
		/// Space to this blocks left, in pixels.
		/// </summary>
		public float InsetLeft;

		/// <summary>
		/// Space to this block's top, in pixels.
		/// </summary>
		public float InsetTop;

		public ToggleNoLabel() { }
		/// <summary>
		/// Initializes a new instance of the <see cref="ToggleNoLabel"/> class.
		/// </summary>
		public ToggleNoLabel(string storageIndexer, int size = 25)
		{
			StorageIndexer = storageIndexer;
			Size = size;
		}

		public void Serialize(ByteBuilder b)
		{
			// Insets go after the storage key on the wire, unlike most other elements.
			b.Write((byte) ENetworkBlockType.ToggleNoLabel);
			b.WriteVariable(Size);
			b.Write(StorageIndexer);
			b.Write(InsetLeft);
			b.Write(InsetTop);
		}

		public ToggleNoLabel Deserialize(ByteReader reader)
		{
			Size = reader.ReadVariableInt();
			StorageIndexer = reader.ReadString();
			InsetLeft = reader.ReadF32();
			InsetTop = reader.ReadF32();
			return this;
		}

		public SpawnResult Spawn(NetworkMenu rootMenu, RectTransform parent, float insetTop, float insetSide, float width)
		{
			// A fixed 2 pixels of extra left spacing is added on top of both insets.
			CommonMethods.CreateToggle(rootMenu, StorageIndexer, insetSide + 2f + InsetLeft, insetTop + InsetTop, Size, parent);
			// Only the box size is reported as height; InsetTop is not added to it.
			return new SpawnResult(Size);
		}
	}
}
