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
	/// A slider, able to select an integer value in a given range.
	/// </summary>
	public class SliderInt : IItem
	{
		/// <summary>
		/// Height of the slider.
		/// </summary>
		public int Height;

		/// <summary>
		/// Width of the slider.
		/// </summary>
		/// <remarks>
		/// 0 for full size.
		/// </remarks>
		public int Width;

		/// <summary>
		/// The client will send a custom message if the value is changed.
		/// This is the identifier of the message later handled on the server.
		/// </summary>
		public string CallbackUniqueID;

		/// <summary>
		/// Any payload added by the *generating mod* that will be included in callback messages triggered by
		/// this item. Most modders can just ignore this value, it is intended for frontends and other mods
		/// the modding community might create.
		/// </summary>
		public JToken SliderPayload;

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

		public bool Enabled = true;

		/// <summary>
		/// The lowest (inclusive) value to set.
		/// </summary>
		public int Min;

		/// <summary>
		/// The highest (inclusive) value to set.
		/// </summary>
		public int Max;

		/// <summary>
		/// The vlaue the slider is initially set to.
		/// </summary>
		public int InitialValue;

		/// <summary>
		/// Location for a numeric representation of the value.
		/// </summary>
		public enum ENumberSide : byte
		{
			None,
			Left,
			Right
		}

		public ENumberSide NumberSide;
		public ELabelAlignment NumberAlignment;

		/// <summary>
		/// Width set aside for the label containing the number.
		/// </summary>
		/// <remarks>
		/// Only relevant for <see cref="ENumberSide.Left"/> and <see cref="ENumberSide.Right"/>.
		/// </remarks>
		public int NumberWidth;

		public SliderInt() { }

		/// <summary>
		/// Initializes a new instance of the <see cref="SliderInt"/> class.
		/// </summary>
		public SliderInt(string callbackUniqueID, int value, int min, int max, int width = -1, int height = 30)
		{
			InitialValue = value;
			Height = height;
			Width = width;
			CallbackUniqueID = callbackUniqueID;
			SliderPayload = null;
			InsetLeft = InsetTop = 0;
			Enabled = true;

			Min = min;
			Max = max;
			NumberSide = ENumberSide.None;
			NumberWidth = 0;
			NumberAlignment = ELabelAlignment.Default;
		}

		/// <summary>
		/// NumberWidth and NumberAlignment are written only when a number is shown, and the payload
		/// only after a true flag; Deserialize must branch the same way.
		/// </summary>
		public void Serialize(ByteBuilder b)
		{
			b.Write((byte) ENetworkBlockType.SliderInt);
			b.WriteVariable(Height);
			b.WriteVariable(Width);
			b.Write(InsetLeft);
			b.Write(InsetTop);
			b.Write(CallbackUniqueID);
			b.WriteVariable(Min);
			// Order on the wire is min, initial value, max, not min, max, value.
			b.WriteVariable(InitialValue);
			b.WriteVariable(Max);
			b.Write((byte) NumberSide);
			if (NumberSide != ENumberSide.None)
			{
				b.WriteVariable(NumberWidth);
				b.WriteVariable((int)NumberAlignment);
			}
			if (SliderPayload != null)
			{
				b.Write(true);
				JSONHelper.SerializeTokenToMemory(b, SliderPayload);
			}
			else
			{
				b.Write(false);
			}
		}

		public SliderInt Deserialize(ByteReader reader)
		{
			Height = reader.ReadVariableInt();
			Width = reader.ReadVariableInt();
			InsetLeft = reader.ReadF32();
			InsetTop = reader.ReadF32();
			CallbackUniqueID = reader.ReadString();
			Min = reader.ReadVariableInt();
			InitialValue = reader.ReadVariableInt();
			Max = reader.ReadVariableInt();
			NumberSide = (ENumberSide) reader.ReadU8();
			if (NumberSide != ENumberSide.None)
			{
				NumberWidth = reader.ReadVariableInt();
				NumberAlignment = (ELabelAlignment) reader.ReadVariableInt();
			}
			else
			{
				// With no number side these are reset, since nothing for them was read.
				NumberWidth = 0;
				NumberAlignment = ELabelAlignment.Default;
			}
			if (reader.ReadBool())
			{
				SliderPayload = JSONHelper.DeserializeToToken(reader);
			}
			else
			{
				SliderPayload = null;
			}
			return this;
		}

		private static GameObject PrefabSlider;

		public SpawnResult Spawn(NetworkMenu rootMenu, RectTransform parent, float insetTop, float insetLeft, float maxWidth)
		{
			if (PrefabSlider == null)
			{
				PrefabSlider = UnityEngine.Resources.Load<GameObject>("NetworkSlider");
			}

			insetLeft += InsetLeft;
			insetTop += InsetTop;
			maxWidth = CommonMethods.GetAdjustedWidth(parent, maxWidth, Width);

			TMP_Text txt = null;
			// A number on the left takes NumberWidth plus 10 pixels, and the slider shifts right
			// and narrows by that much. Example: width 300, NumberWidth 40 leaves a 250 wide
			// slider starting 50 further right.
			if (NumberSide == ENumberSide.Left)
			{
				var (container, _) = CommonMethods.CreateLabel(rootMenu.TextColor,
					new LabelData(InitialValue.ToString(), NumberAlignment, 16, LabelData.ELocalizationType.None), parent, insetTop,
					insetLeft + 5f, Height, NumberWidth, false);

				txt = container.GetComponentInChildren<TMP_Text>();

				insetLeft += NumberWidth + 10f;
				maxWidth -= NumberWidth + 10f;
			}
			else if (NumberSide == ENumberSide.Right)
			{
				// A number on the right sits 5 pixels in from the right edge; the slider keeps its
				// position and only narrows by NumberWidth plus 10.
				var (container, _) = CommonMethods.CreateLabel(rootMenu.TextColor,
					new LabelData(InitialValue.ToString(), NumberAlignment, 16, LabelData.ELocalizationType.None), parent,
					insetTop, insetLeft + maxWidth - NumberWidth - 5f, Height, NumberWidth, false);
				txt = container.GetComponentInChildren<TMP_Text>();

				maxWidth -= (NumberWidth + 10f);
			}

			var prefab = UnityEngine.Object.Instantiate(PrefabSlider, parent);
			CommonMethods.SetInsetAndSize(prefab.GetComponent<RectTransform>(), insetLeft, insetTop, maxWidth, Height);
			Slider slider = prefab.GetComponent<Slider>();
			slider.minValue = Min;
			slider.maxValue = Max;
			// Whole numbers make the slider snap to integers between Min and Max inclusive.
			slider.wholeNumbers = true;
			// The value is set before the listener is added, so setting it here sends no message.
			slider.value = InitialValue;
			slider.interactable = Enabled;


			// Unlike the input field, the slider sends nothing and stores nothing when there is no
			// in-game menu.
			if (rootMenu.IsInteractive)
			{
				if (InGameMenu.HasInstance)
				{
					slider.onValueChanged.AddListener(val =>
					{
						// Rounding guards against float drift in the slider value before it is
						// shown and sent.
						var adjusted = Mathf.RoundToInt(val);
						// Storing the current value means a rebuilt slider starts where the user
						// left it.
						InitialValue = adjusted;
						if (txt != null)
						{
							txt.SetText(adjusted.ToString());
						}

						using (ByteBuilder byteBuilder = ByteBuilder.Get())
						{
							byteBuilder.Write(ServerMessageType.NetworkMenuResponse);
							byteBuilder.Write((byte) ENetworkMenuResponse.SliderInt);
							byteBuilder.Write(CallbackUniqueID);
							byteBuilder.WriteVariable(adjusted);
							// The payload from the server is echoed back unchanged so it can tell
							// which slider responded.
							if (SliderPayload != null)
							{
								byteBuilder.Write(true);
								JSONHelper.SerializeTokenToMemory(byteBuilder, SliderPayload);
							}
							else
							{
								byteBuilder.Write(false);
							}

							ClientWrapper.Send(byteBuilder);
						}
					});
				}
			}

			return new SpawnResult(Height);
		}
	}
}
