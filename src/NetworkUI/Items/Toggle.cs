using Welremex;
using UnityEngine;

namespace NetworkUI.Items
{
	/// <summary>
	/// A bool value that gets written to local storage.
	/// The server is than notified of the update.
	/// </summary>
	public class Toggle : IItem
	{
		/// <summary>
		/// Label explaining the function of the toggle.
		/// </summary>
		/// <remarks>
		/// '<c>&lt;loc&gt;</c>' prefix forces label to be localized.
		/// </remarks>
		public LabelData Label;

		/// <summary>
		/// Value to be used to determine status of the panel.
		/// </summary>
		public string StorageIndexer;

		/// <summary>
		/// Height of the containing structure.
		/// </summary>
		public int Height;

		/// <summary>
		/// Size of the toggle box.
		/// </summary>
		public int ToggleSize;
		
		public Toggle() { }

		/// <summary>
		/// Initializes a new instance of the <see cref="Toggle"/> class.
		/// </summary>
		public Toggle(string label, string storageIndexer, int height = 25, int toggleSize = 20) : this(new LabelData(label, ELabelAlignment.Default, 16, LabelData.ELocalizationType.Sentence), storageIndexer, height, toggleSize)
		{

		}

		/// <summary>
		/// Initializes a new instance of the <see cref="Toggle"/> class.
		/// </summary>
		public Toggle(LabelData label, string storageIndexer, int height = 25, int toggleSize = 20)
		{
			Label = label;
			StorageIndexer = storageIndexer;
			Height = height;
			ToggleSize = toggleSize;
		}

		/// <summary>
		/// Sizes are written before the label and storage key; Deserialize reads them in that
		/// order.
		/// </summary>
		public void Serialize(ByteBuilder b)
		{
			b.Write((byte) ENetworkBlockType.Toggle);
			b.WriteVariable(Height);
			b.WriteVariable(ToggleSize);
			Label.WriteTo(b);
			b.Write(StorageIndexer);
		}

		public Toggle Deserialize(ByteReader reader)
		{
			Height = reader.ReadVariableInt();
			ToggleSize = reader.ReadVariableInt();
			Label = new LabelData(reader);
			StorageIndexer = reader.ReadString();
			return this;
		}

		public SpawnResult Spawn(NetworkMenu rootMenu, RectTransform parent, float insetTop, float insetLeft, float width)
		{
			var containingObject = CommonMethods.CreateContainer("toggle-container", parent, insetLeft, insetTop, width, Height);
			var containerWidth = CommonMethods.GetWidthInternal(containingObject);
			// The label is kept ToggleSize plus 9 pixels narrower so the box fits beside it.
			var togglePaddingWidth = ToggleSize + (3 * 3);
			var (textObject, spawnResult) = CommonMethods.CreateLabel(rootMenu.TextColor, Label, containingObject, 0f, 0f, Height, containerWidth - togglePaddingWidth, true);
			var textWidth = textObject.sizeDelta.x;
			// Centres the box against the label's actual height: label 25, box 20 gives 2.5 from
			// the top.
			var toggleTopOffset = (textObject.sizeDelta.y - ToggleSize) * 0.5f;
			// The box is placed 6 pixels right of the text's measured width, so short labels keep
			// it close to their text.
			CommonMethods.CreateToggle(rootMenu, StorageIndexer, textWidth + 3f + 3f, toggleTopOffset, ToggleSize, containingObject);
			// The height is taken from the label, not from Height.
			return spawnResult;
		}
	}
}
