/*
 * Describes an indicator shown above an NPC or at a world position, and writes it into an
 * NPCStateIndicator message. Factory methods fill the struct with an icon or science flag plus an
 * item or block index in Data. WriteToNPC and WriteToPosition then emit the message type, a flags
 * byte, the target, the optional start/end bytes, Data and the display time, in that order. The
 * static Write methods build the cancel and health messages directly, without a struct. The flags
 * byte mixes caller-set render bits with Internal_ bits that only the writers add, so the layout
 * after it depends on those bits.
 */
using Welremex;
using System;
using UnityEngine;

namespace Shared
{
	public struct IndicatorState
	{
		public ushort Data;
		// Used to specify customized start and end values for Flags with StartAndEnd flag
		// 0-255 maps over the range 0.0 to 1.0
		public byte StartPortion;
		/// <summary>
		/// Together with StartPortion, 0 and 255 mean the full range; any other pair makes the
		/// writers set Internal_HasCustomStartEnd and send both bytes. For example, 64 is about
		/// 0.25 and 191 about 0.75.
		/// </summary>
		public byte EndPortion;
		// How long to show this indicator before fading it away.
		// If this is longer than time to live of the indicator, it will be ignored.
		public ServerTimeSpan TimeToShowIndicator;
		/// <summary>
		/// Holds only render bits; the writers add the Internal_ position and range bits themselves
		/// when serializing.
		/// </summary>
		public EFlags Flags;

		[Flags]
		public enum EFlags : byte
		{
			None = 0,

			/// <summary>
			/// Default has the same bit as GreenColor, so factories that use Default produce the
			/// green variant, while the missing-item factories, which use StrikeThrough alone, do
			/// not.
			/// </summary>
			Default = 2,
			//  BitFlags of #1 is used to toggle between the 'Strikethrough' and non-strikethrough version of the icon/text
			//  BitFlags of #2 is used to toggle between the 'Greenish' and non-greenish version of the icon/text
			StrikeThrough = 1,
			GreenColor = 2,
			// These bits indicate how the indicator should be rendered
			IndicatorScience = 4,
			IndicatorIcon = 8,
			IndicatorHealth = 16,
			Internal_HasCustomStartEnd = 32,

			// Special Flags used for positioning rules
			Internal_PositionNPC = 64,
			/// <summary>
			/// Each writer sets exactly one of this bit and Internal_PositionNPC, which names
			/// whether a Vector3 or an NPC id follows the flags byte.
			/// </summary>
			Internal_PositionAbsolute = 128,
		}

		public void WriteToNPC (int npcID, ByteBuilder b) {
			b.Write(Networking.ClientMessageType.NPCStateIndicator);
			if (StartPortion != 0 || EndPortion != 255) {
				//StartPortion/EndPortion set; send additional bytes
				b.Write((byte)(Flags | EFlags.Internal_PositionNPC | EFlags.Internal_HasCustomStartEnd));
				b.WriteVariable(npcID);
				b.Write(StartPortion);
				b.Write(EndPortion);
			} else {
				b.Write((byte)(Flags | EFlags.Internal_PositionNPC));
				b.WriteVariable(npcID);
			}
			// Data is written as a variable-length value after the target and range bytes, and the
			// display time comes last.
			b.WriteVariable(Data);
			TimeToShowIndicator.Serialize(b);
		}

		public void WriteToPosition (Vector3 position, ByteBuilder b) {
			b.Write(Networking.ClientMessageType.NPCStateIndicator);
			if (StartPortion != 0 || EndPortion != 255) {
				//StartPortion/EndPortion set; send additional bytes
				b.Write((byte)(Flags | EFlags.Internal_PositionAbsolute | EFlags.Internal_HasCustomStartEnd));
				b.Write(position);
				b.Write(StartPortion);
				b.Write(EndPortion);
			} else {
				b.Write((byte)(Flags | EFlags.Internal_PositionAbsolute));
				b.Write(position);
			}
			b.WriteVariable(Data);
			TimeToShowIndicator.Serialize(b);
		}

		/// <summary>
		/// The cancel message carries no render bits, Data or time, so it is shorter than the
		/// messages from WriteToNPC.
		/// </summary>
		public static void WriteCancelNPCIndicator(NPC.NPCID npcID, ByteBuilder resultPacket)
		{
			resultPacket.Write(Networking.ClientMessageType.NPCStateIndicator);
			// Only the NPC position flag and the id are sent
			resultPacket.Write((byte)EFlags.Internal_PositionNPC);
			resultPacket.WriteVariable(npcID.id);
		}

		/// <summary>
		/// Health messages skip Data and the range bytes; after the target come the display time
		/// and then the health value as a float.
		/// </summary>
		public static void WriteNewHealthIndicatorNPC(NPC.NPCID npcID, float timeToShow, float healthPercentage, ByteBuilder resultPacket) {
			resultPacket.Write(Networking.ClientMessageType.NPCStateIndicator);
			resultPacket.Write((byte)(EFlags.Internal_PositionNPC | EFlags.IndicatorHealth));
			resultPacket.WriteVariable(npcID.id);
			ServerTimeSpan.FromSeconds(timeToShow).Serialize(resultPacket);
			resultPacket.Write(healthPercentage);
		}
		public static void WriteNewHealthIndicatorPosition(Vector3 position, float timeToShow, float healthPercentage, ByteBuilder resultPacket) {
			resultPacket.Write(Networking.ClientMessageType.NPCStateIndicator);
			resultPacket.Write((byte)(EFlags.Internal_PositionAbsolute | EFlags.IndicatorHealth));
			resultPacket.Write(position);
			ServerTimeSpan.FromSeconds(timeToShow).Serialize(resultPacket);
			resultPacket.Write(healthPercentage);
		}

		public static IndicatorState NewScienceIndicator(float timeToShow, ushort data, byte startPortion = 0, byte endPortion = 255) {
			return new IndicatorState {
				Data = data,
				EndPortion = endPortion,
				Flags = EFlags.Default | EFlags.IndicatorScience,
				StartPortion = startPortion,
				TimeToShowIndicator = ServerTimeSpan.FromSeconds(timeToShow)
			};
		}
		public static IndicatorState NewScienceIndicator(ServerTimeSpan timeToShow, ushort data, byte startPortion = 0, byte endPortion = 255) {
			return new IndicatorState {
				Data = data,
				EndPortion = endPortion,
				Flags = EFlags.Default | EFlags.IndicatorScience,
				StartPortion = startPortion,
				TimeToShowIndicator = timeToShow
			};
		}

		public static IndicatorState NewIdleIndicator(float timeToShow) {
			return new IndicatorState {
				Data = BlockTypes.BuiltinBlocks.Indices.erroridle,
				EndPortion = 255,
				Flags = EFlags.Default | EFlags.IndicatorIcon,
				StartPortion = 0,
				TimeToShowIndicator = ServerTimeSpan.FromSeconds(timeToShow)
			};
		}

		public static IndicatorState NewItemIndicator(float timeToShow, ushort itemType) {
			return new IndicatorState {
				Data = itemType,
				EndPortion = 255,
				Flags = EFlags.Default | EFlags.IndicatorIcon,
				StartPortion = 0,
				TimeToShowIndicator = ServerTimeSpan.FromSeconds(timeToShow)
			};
		}
		public static IndicatorState NewItemIndicator(ServerTimeSpan timeToShow, ushort itemType, byte startPortion = 0, byte endPortion = 255)
		{
			return new IndicatorState {
				Data = itemType,
				EndPortion = endPortion,
				Flags = EFlags.Default | EFlags.IndicatorIcon,
				StartPortion = startPortion,
				TimeToShowIndicator = timeToShow
			};
		}
		/// <summary>
		/// Converts a time window into portions from 0 to 255. For example, start 2 s, length 3 s
		/// and total 10 s give 255*2/10 = 51 and 255*5/10 = 127.5, which is cast to 127. Clamping
		/// keeps windows that run past the total inside a byte.
		/// </summary>
		public static IndicatorState NewItemIndicator(ServerTimeSpan timeToShow, ushort itemType, float startSeconds, float secondsLength, float totalSeconds)
		{
			return NewItemIndicator(timeToShow, itemType,
				(byte)Welremex.Math.Clamp(255f * startSeconds / totalSeconds, 0f, 255f),
				(byte)Welremex.Math.Clamp(255f * (startSeconds + secondsLength) / totalSeconds, 0f, 255f)
			);
		}

		public static IndicatorState NewMissingItemIndicator(ServerTimeSpan timeToShow, ushort itemType) {
			return new IndicatorState {
				Data = itemType,
				EndPortion = 255,
				Flags = EFlags.StrikeThrough | EFlags.IndicatorIcon,
				StartPortion = 0,
				TimeToShowIndicator = timeToShow
			};
		}
		public static IndicatorState NewMissingItemIndicator(float timeToShow, ushort itemType) {
			return new IndicatorState {
				Data = itemType,
				EndPortion = 255,
				Flags = EFlags.StrikeThrough | EFlags.IndicatorIcon,
				StartPortion = 0,
				TimeToShowIndicator = ServerTimeSpan.FromSeconds(timeToShow)
			};
		}
		/// <summary>
		/// Without an item type, the icon is the builtin missingerror block index.
		/// </summary>
		public static IndicatorState NewMissingItemIndicator(float timeToShow) {
			return new IndicatorState {
				Data = BlockTypes.BuiltinBlocks.Indices.missingerror,
				EndPortion = 255,
				Flags = EFlags.StrikeThrough | EFlags.IndicatorIcon,
				StartPortion = 0,
				TimeToShowIndicator = ServerTimeSpan.FromSeconds(timeToShow)
			};
		}
	}
}
