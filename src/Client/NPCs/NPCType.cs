/*
 * Wraps an NPC type id whose static tables map ids to settings and a monster flag. ParseSettings
 * reads a compressed block containing three shared texture file IDs, a count, and then per entry
 * an id, a key, a kind byte and kind-specific fields.
 */
using Server.NPCs;
using System;

namespace Client.NPCs
{
	public struct NPCType : IEquatable<NPCType>
	{
		public ushort Type
		{
			get => type;
			set => type = value;
		}

		private ushort type;

		public NPCType(ushort type)
		{
			this.type = type;
		}

		/// <summary>
		/// Returns null for an empty slot, or when the stored settings are of another class.
		/// </summary>
		public T GetSettings<T>() where T : class, INPCTypeSettings
		{
			return NPCTypes[type] as T;
		}

		public INPCTypeSettings GetRawSettings()
		{
			return NPCTypes[type];
		}

		public string GetName()
		{
			return NPCTypes[Type].LocalizedName;
		}

		public bool Equals(NPCType other)
		{
			return type == other.type;
		}

		public static Welremex.Collections.StructList<INPCTypeSettings> NPCTypes;
		public static Welremex.Collections.BitArray NPCIsMonster;

		public static void ParseSettings(Welremex.ByteReader compressed)
		{
			void SetType(ushort type, INPCTypeSettings settings)
			{
				// Pads with nulls so that sparse ids can be indexed; a first id of 5 grows an
				// empty list to six slots and fills slot 5.
				while (type >= NPCTypes.Count)
				{
					NPCTypes.Add(null);
				}
				if (type >= NPCIsMonster.Length)
				{
					NPCIsMonster.Grow(type);
				}
				NPCIsMonster[type] = settings is NPCTypeMonsterSettings;
				NPCTypes[type] = settings;
			}

			using Welremex.ByteReader reader = compressed.ReadCompressed();
			NPCTypeNormalSettings.AlbedoTexture = FileTable.FileID.ReadFrom(reader);
			NPCTypeNormalSettings.NormalTexture = FileTable.FileID.ReadFrom(reader);
			NPCTypeNormalSettings.SpecialTexture1 = FileTable.FileID.ReadFrom(reader);
			int count = reader.ReadS32();
			NPCTypes = new Welremex.Collections.StructList<INPCTypeSettings>(count);
			NPCIsMonster = new Welremex.Collections.BitArray(count);
			while (count-- > 0)
			{
				ushort type = reader.ReadU16();
				string key = reader.ReadString();
				// Any kind byte other than Normal or Monster registers nothing.
				switch (reader.ReadU8())
				{
					case (byte)NPCSynchronizer.ENPCType.Normal:
						SetType(type, new NPCTypeNormalSettings
						{
							type = type,
							key = key,
							movementSpeed = reader.ReadF32(),
							maskColor0 = reader.ReadColor32(),
							maskColor1 = reader.ReadColor32(),
							meshID = new FileTable.FileID(reader.ReadVariableInt()),
							rootOffsetY = reader.ReadF32()
						});
						break;
					case (byte)NPCSynchronizer.ENPCType.Monster:
						SetType(type, new NPCTypeMonsterSettings
						{
							type = type,
							key = key,
							movementSpeed = reader.ReadF32(),
							meshID = new FileTable.FileID(reader.ReadVariableInt()),
							rootOffsetY = reader.ReadF32()
						});
						break;
				}
			}
		}

		/// <summary>
		/// Only the settings list is replaced, starting with room for 10; NPCIsMonster is left as
		/// it was.
		/// </summary>
		public static void Reset()
		{
			NPCTypes = new Welremex.Collections.StructList<INPCTypeSettings>(10);
		}
	}
}
