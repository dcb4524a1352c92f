/*
 * Describes an editable text field in a networked menu, which is sent as bytes and turned into a
 * Unity text input on the client. Serialize writes a type byte and then the fields, and
 * Deserialize reads the same fields in the same order, starting after that byte. Spawn builds the
 * field from a prefab and fills its text from the menu's local storage under UniqueIdentifier.
 * When an edit ends, Spawn's listener writes the new text back to that storage, then either sends
 * the whole storage to the server or marks it dirty.
 */
using System;
using ColonySurvival.Client.UI.Ingame;
using Newtonsoft.Json.Linq;
using Welremex;
using Shared.Networking;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace NetworkUI.Items
{
	/// <summary>
	/// An input field to write some value.
	/// </summary>
	public class InputField : IItem
	{
		/// <summary>
		/// Height of the input field.
		/// </summary>
		public int Height;

		/// <summary>
		/// Width of the input field.
		/// </summary>
		/// <remarks>
		/// 0 for full size.
		/// </remarks>
		public int Width;

		/// <summary>
		/// Unique identifier to look up the value of the input field in the local storage of the menu.
		/// </summary>
		public string UniqueIdentifier;

		/// <summary>
		/// Added to the inset that Spawn receives, so this offset is relative to where the parent
		/// places the item.
		/// </summary>
		public float InsetLeft;

		public float InsetTop;

		/// <summary>
		/// When set, Spawn switches the input to multi-line mode, where Enter inserts a newline.
		/// </summary>
		public bool Multiline;

		public bool Enabled = true;

		public TextAlignmentOptions Alignment = TextAlignmentOptions.MidlineLeft;

		public InputField() { }

		/// <summary>
		/// Initializes a new instance of the <see cref="InputField"/> class.
		/// </summary>
		public InputField(string uniqueIdentifier, int width, int height) : this(uniqueIdentifier, width, height, 0f,
			0f)
		{
			
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="InputField"/> class.
		/// </summary>
		public InputField(string uniqueIdentifier, int width = -1, int height = 30, float insetLeft = 0f, float insetTop = 0f)
		{
			UniqueIdentifier = uniqueIdentifier;
			Width = width;
			Height = height;
			InsetLeft = insetLeft;
			InsetTop = insetTop;
		}

		public void Serialize(ByteBuilder b)
		{
			// Field order here must match Deserialize exactly. Deserialize begins after the type
			// byte, which the containing reader consumes to choose the item kind.
			b.Write((byte) ENetworkBlockType.InputField);
			b.WriteVariable(Height);
			b.WriteVariable(Width);
			b.Write(InsetLeft);
			b.Write(InsetTop);
			b.Write(UniqueIdentifier);
			b.Write(Multiline);
			b.WriteVariable((int) Alignment);
		}

		public InputField Deserialize(ByteReader reader)
		{
			Height = reader.ReadVariableInt();
			Width = reader.ReadVariableInt();
			InsetLeft = reader.ReadF32();
			InsetTop = reader.ReadF32();
			UniqueIdentifier = reader.ReadString();
			Multiline = reader.ReadBool();
			Alignment = (TextAlignmentOptions) reader.ReadVariableInt();
			return this;
		}

		/// <summary>
		/// Loaded from Resources on the first Spawn and then shared by every InputField.
		/// </summary>
		private static GameObject PrefabInputfield;

		public SpawnResult Spawn(NetworkMenu rootMenu, RectTransform parent, float insetTop, float insetLeft, float maxWidth)
		{
			if (PrefabInputfield == null)
			{
				PrefabInputfield = Resources.Load<GameObject>("NetworkInputfield");
			}

			insetLeft += InsetLeft;
			insetTop += InsetTop;
			maxWidth = CommonMethods.GetAdjustedWidth(parent, maxWidth, Width);

			GameObject inputfieldItem = UnityEngine.Object.Instantiate(PrefabInputfield, parent);
			CommonMethods.SetInsetAndSize(inputfieldItem.GetComponent<RectTransform>(), insetLeft, insetTop, maxWidth, Height);
			TMP_InputField input = inputfieldItem.GetComponent<TMP_InputField>();

			// Restores any text stored earlier under this identifier, so a respawned menu keeps
			// the entered value.
			if (rootMenu.LocalStorage.TryGetAs(UniqueIdentifier, out string storedValue))
			{
				input.text = storedValue;
			}

			if (Multiline)
			{
				input.lineType = TMP_InputField.LineType.MultiLineNewline;
			}

			input.interactable = Enabled;

			input.textComponent.alignment = Alignment;

			// Non-interactive menus get no listener, so edits there are neither stored nor sent.
			if (rootMenu.IsInteractive)
			{
				if (InGameMenu.HasInstance)
				{
					// Inside the in-game menu, each finished edit stores the text and then sends a
					// NetworkMenuResponse. The response carries the identifier plus the entire
					// local storage, not just this one value.
					input.onEndEdit.AddListener(str =>
					{
						rootMenu.LocalStorage.SetAs(UniqueIdentifier, (JToken) str);

						using (ByteBuilder byteBuilder = ByteBuilder.Get())
						{
							byteBuilder.Write(ServerMessageType.NetworkMenuResponse);
							byteBuilder.Write((byte) ENetworkMenuResponse.InputField);
							byteBuilder.Write(UniqueIdentifier);
							Welremex.JSONHelper.SerializeTokenToMemory(byteBuilder, rootMenu.LocalStorage);
							ClientWrapper.Send(byteBuilder);
						}
					});
				}
				else
				{
					// Outside the in-game menu nothing is sent. The storage is only marked dirty
					// for the menu to handle.
					input.onEndEdit.AddListener(str =>
					{
						rootMenu.LocalStorage.SetAs(UniqueIdentifier, (JToken) str);
						rootMenu.SetLocalStorageDirty();
					});
				}
			}

			// The reported height is Height alone, and the top inset is not added to it.
			return new SpawnResult(Height);
		}
	}
}
