/*
 * Keeps floating text objects at block positions, stored in a static dictionary keyed by position.
 * Packets carry a position, the text and a Config giving offset, facing direction and size.
 * OnReceiveSet updates the object already at a position or creates a new one, and OnReceiveClear
 * destroys it and drops its entry. Callbacks empties the dictionary when the main menu loads and
 * moves every object when the floating origin shifts.
 */
using Newtonsoft.Json.Linq;
using Welremex;
using Shared;
using Shared.Networking;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using ModLoader;
using ModLoaderInterfaces;
using Vector3Int = Welremex.Vector3Int;

namespace NetworkUI
{

	public static class SignText
	{
		
		public struct Config
		{
			public Vector3 Offset;
			public Vector3 Direction;
			public float Height;
			public float Width;
			
			public Config(JObject config)
			{
				// Reads eight float keys from the JSON: offsetx, offsety, offsetz, dirx, diry,
				// dirz, height and width.
				Offset = new Vector3(config.Value<float>("offsetx"), config.Value<float>("offsety"), config.Value<float>("offsetz"));
				Direction = new Vector3(config.Value<float>("dirx"), config.Value<float>("diry"), config.Value<float>("dirz"));
				Height = config.Value<float>("height");
				Width = config.Value<float>("width");
			}

			public void WriteTo(ByteBuilder b)
			{
				// Writes offset, direction, height, width, the order ReadFrom reads them back in.
				b.Write(Offset);
				b.Write(Direction);
				b.Write(Height);
				b.Write(Width);
			}

			public void ReadFrom(ByteReader r)
			{
				Offset = r.ReadVector3Single();
				Direction = r.ReadVector3Single();
				Height = r.ReadF32();
				Width = r.ReadF32();
			}
		}

		private class Callbacks : IOnMainMenuLoaded, IModCallbackConsumer, IOnOriginShift
		{
			[ModCallback("signs.clear")]
			public void OnMainMenuLoaded()
			{
				Signs.Clear();
			}

			public void OnOriginShift(Vector3Int shift)
			{
				foreach (var sign in Signs.Values)
				{
					// Scene positions are kept relative to the floating origin, so each sign's
					// parent transform moves by minus the shift to stay at the same world spot.
					sign.TextObject.transform.parent.position -= shift.Vector;
				}
			}
		}

		private class MadeSign
		{
			public string Text;
			public Config Config;
			public TextMeshProUGUI TextObject;

			public MadeSign(Vector3 position, string text, Config config)
			{
				this.Text = text;
				this.Config = config;

				var textObject = GameObject.Instantiate(GameManager.Instance.PrefabSignText);
				// Placed at the block position plus Offset, converted from real to floating-origin
				// coordinates. LookRotation on the negated Direction points the object's forward
				// axis against Direction.
				textObject.GetComponent<Transform>().SetPositionAndRotation(
					FloatingOrigin.RealToFake(position + config.Offset),
					Quaternion.LookRotation(-config.Direction, Vector3.up));

				this.TextObject = textObject.GetComponentInChildren<TextMeshProUGUI>();
				RectTransform rt = TextObject.GetComponent<RectTransform>();
				rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, config.Width);
				rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, config.Height);

				TextObject.SetText(text);
			}

			public void Update(Vector3 position, string text, Config config)
			{
				// Repeats the constructor's placement, sizing and text steps on the existing
				// object.
				TextObject.transform.parent.SetPositionAndRotation(
					FloatingOrigin.RealToFake(position + config.Offset),
					Quaternion.LookRotation(-config.Direction, Vector3.up));

				RectTransform rt = TextObject.GetComponent<RectTransform>();
				rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, config.Width);
				rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, config.Height);

				TextObject.SetText(text);
			}
		}

		private static Dictionary<Vector3Int, MadeSign> Signs = new Dictionary<Vector3Int, MadeSign>();

		public static void SendTextPacket(Vector3Int position, string text, Config config, ByteBuilder b)
		{
			// Writes the PlaceHologram message type, then the fields in the order ParseReceiveText
			// reads them.
			b.Write(ClientMessageType.PlaceHologram);
			b.WriteVariable(position);
			b.Write(text);
			config.WriteTo(b);
		}

		public static void ClearTextPacket(ByteBuilder b, Vector3Int position)
		{
			b.Write(ClientMessageType.ClearHologram);
			b.WriteVariable(position);
		}

		/// <summary>
		/// Expects the message type to have been read already; it reads position, text and config
		/// as SendTextPacket wrote them.
		/// </summary>
		public static void ParseReceiveText(ByteReader reader, out Vector3Int position, out string text, out Config config)
		{
			position = reader.ReadVariableVector3Int();
			text = reader.ReadString();
			config = new Config();
			config.ReadFrom(reader);
		}

		public static void ParseClearText(ByteReader reader, out Vector3Int position)
		{
			position = reader.ReadVariableVector3Int();
		}

		internal static void OnReceiveClear(ByteReader data)
		{
			ParseClearText(data, out var position);
			// Removing first means that a clear for a position with no sign does nothing.
			if (Signs.Remove(position, out var sign))
			{
				UnityEngine.Object.Destroy(sign.TextObject.transform.parent.gameObject);
			}
		}

		internal static void OnReceiveSet(ByteReader data)
		{
			ParseReceiveText(data, out var position, out var text, out var config);
			// A sign already at this position is moved and re-texted in place rather than
			// duplicated.
			if (Signs.TryGetValue(position, out var sign))
			{
				sign.Update(position.Vector, text, config);
				return;
			}
			sign = new MadeSign(position.Vector, text, config);
			Signs[position] = sign;
		}
	}
}
