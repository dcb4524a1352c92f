using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Welremex;
using Welremex.Collections;

/// <summary>
/// Registry of the item and block types the server sent, by index and by name. ItemTypesClient.ReadTypes builds the
/// types and registers them after the file table; each registration raises OnItemTypeRegistered.
/// </summary>
public static class ItemTypes
{
	public static Dictionary<ushort, ItemType> _TypeByUShort = new Dictionary<ushort, ItemType>();

	/// <summary>
	/// Every registered type except air, in registration order: the set item pickers offer.
	/// </summary>
	public static List<ItemType> NotableTypes = new List<ItemType>();

	/// <summary>
	/// IsSolid by type index; grown as types register.
	/// </summary>
	public static bool[] Solids = new bool[0];

	public static class IndexLookup
	{
		static readonly Dictionary<string, ushort> indexByName = new Dictionary<string, ushort>();

		public static void Set(string name, ushort index) => indexByName[name] = index;

		public static bool TryGetIndex(string name, out ushort index) => indexByName.TryGetValue(name, out index);

		/// <summary>
		/// Throws for a name that no registered type has.
		/// </summary>
		public static ushort GetIndex(string name)
		{
			if (name != null && indexByName.TryGetValue(name, out ushort index))
			{
				return index;
			}
			throw new ArgumentException($"Unknown item type name '{name}'");
		}

		public static string GetName(ushort index) => _TypeByUShort.TryGetValue(index, out ItemType type) ? type.Name : null;

		public static void Clear() => indexByName.Clear();
	}

	public static void RegisterType(ItemType type)
	{
		if (_TypeByUShort.Count == 0)
		{
			// First type after ItemTypesClient.Clear: drop what the last world registered.
			IndexLookup.Clear();
			NotableTypes.Clear();
		}
		_TypeByUShort[type.ItemIndex] = type;
		IndexLookup.Set(type.Name, type.ItemIndex);
		if (type.ItemIndex >= Solids.Length)
		{
			Array.Resize(ref Solids, type.ItemIndex + 1);
		}
		Solids[type.ItemIndex] = type.IsSolid;
		if (type.ItemIndex != 0)
		{
			NotableTypes.Add(type);
		}
		ModLoader.Callbacks.OnItemTypeRegistered.Invoke(type);
	}

	public static ItemType GetType(ushort index) => _TypeByUShort[index];

	public static ItemType GetType(int index) => _TypeByUShort[(ushort)index];

	public static ItemType GetType(string name) => _TypeByUShort[IndexLookup.GetIndex(name)];

	public static bool TryGetType(ushort index, out ItemType type) => _TypeByUShort.TryGetValue(index, out type);

	public static bool TryGetType(string name, out ItemType type)
	{
		type = null;
		return name != null && IndexLookup.TryGetIndex(name, out ushort index) && _TypeByUShort.TryGetValue(index, out type);
	}

	/// <summary>
	/// Wire byte of ItemType.TypeFlags.
	/// </summary>
	[Flags]
	public enum ItemTypeFlags : byte
	{
		None = 0,
		Solid = 1,
		Placeable = 2,
		Destructible = 4,
		Rotatable = 8,
		CanBuildUpon = 16,
		NeedsBase = 32
	}

	/// <summary>
	/// Soil kinds a block provides or a crop requires below it; NA marks "no requirement".
	/// </summary>
	[Flags]
	public enum EFertileState : byte
	{
		None = 0,
		Normal = 1,
		Fen = 2,
		Heath = 4,
		NA = 128
	}

	/// <summary>
	/// How NPC pathing treats the block: walked through, stood on, or both (e.g. a floor plate).
	/// </summary>
	public enum EPathingImpact : byte
	{
		Air,
		Solid,
		AirCanStandOn
	}

	/// <summary>
	/// One possible drop: type, amount and the chance (0..1) that it drops.
	/// </summary>
	public struct ItemTypeDrops
	{
		public ushort Type;
		public int Amount;
		public float chance;

		public ItemTypeDrops(ushort type, int amount, float chance)
		{
			Type = type;
			Amount = amount;
			this.chance = chance;
		}

		/// <summary>
		/// Wire form: type (var ushort), amount (var int), chance (f32).
		/// </summary>
		public ItemTypeDrops(ByteReader reader) : this(reader.ReadVariableUShort(), reader.ReadVariableInt(), reader.ReadF32())
		{
		}

		public InventoryItem item => new InventoryItem(Type, Amount);
	}

	public class ItemType
	{
		public ushort ItemIndex { get; set; }
		public string Name { get; set; }
		public ushort MaxStackSize { get; set; }
		public byte LightingTransparency { get; set; }
		public EPathingImpact PathingImpact { get; set; }
		public long DestructionTime { get; set; }
		public ItemTypeFlags TypeFlags { get; set; }
		public EFertileState BlockFertility { get; set; }
		public EFertileState RequiredFertilityBelow { get; set; }
		public ushort ColonyPointsMeal { get; set; }
		public ushort SanctifiedPointsMeal { get; set; }
		public ItemMeshSettings Mesh { get; set; }
		public FileTable.FileID Icon { get; set; }
		public string OnRemoveAudio { get; set; }
		public string OnPlaceAudio { get; set; }
		public string ParentType { get; set; }
		public string RotatedXPlus { get; set; }
		public string RotatedXMinus { get; set; }
		public string RotatedZPlus { get; set; }
		public string RotatedZMinus { get; set; }
		public string SideAll { get; set; }
		public string SideXPlus { get; set; }
		public string SideXMinus { get; set; }
		public string SideYPlus { get; set; }
		public string SideYMinus { get; set; }
		public string SideZPlus { get; set; }
		public string SideZMinus { get; set; }
		public List<string> Categories { get; set; }
		public Color32 Color { get; set; }
		public List<ItemTypeDrops> OnRemoveItems { get; set; }
		public List<Collider> Colliders { get; set; }
		// Fields, so Add on them changes the stored list.
		public StructList<AttachmentProviderCollider> AttachmentProviders;
		public StructList<AttachmentRequirementCollider> AttachmentRequirements;

		public JObject CustomDataNode { get; private set; }
		public Behaviour[] AttachedBehaviours { get; private set; }

		public bool IsSolid => (TypeFlags & ItemTypeFlags.Solid) != 0;
		public bool IsPlaceable => (TypeFlags & ItemTypeFlags.Placeable) != 0;
		public bool IsDestructible => (TypeFlags & ItemTypeFlags.Destructible) != 0;
		public bool IsRotatable => (TypeFlags & ItemTypeFlags.Rotatable) != 0;
		public bool CanBuildUpon => (TypeFlags & ItemTypeFlags.CanBuildUpon) != 0;
		public bool NeedsBase => (TypeFlags & ItemTypeFlags.NeedsBase) != 0;
		public bool PathingImpactAsAir => PathingImpact != EPathingImpact.Solid;
		public bool PathingImpactCanStandOn => PathingImpact != EPathingImpact.Air;
		public bool CollidersAnyPhysics => Colliders != null && Colliders.Exists(c => c.ImpactsPhysics);

		public ItemType ParentItemType => ParentType != null && TryGetType(ParentType, out ItemType parent) ? parent : null;

		public void SetCustomDataNode(JObject node) => CustomDataNode = node;

		public void SetBehaviours(Behaviour[] behaviours) => AttachedBehaviours = behaviours;

		public bool HasCategory(string category) => Categories != null && Categories.Contains(category);

		public bool HasBehaviour(string identifier) => HasBehaviour(identifier, out _);

		public bool HasBehaviour(ReadOnlySpan<char> identifier)
		{
			if (AttachedBehaviours != null)
			{
				foreach (Behaviour behaviour in AttachedBehaviours)
				{
					if (behaviour != null && identifier.SequenceEqual(behaviour.Identifier))
					{
						return true;
					}
				}
			}
			return false;
		}

		public bool HasBehaviour(string identifier, out JObject data)
		{
			if (AttachedBehaviours != null)
			{
				foreach (Behaviour behaviour in AttachedBehaviours)
				{
					if (behaviour != null && behaviour.Identifier == identifier)
					{
						data = behaviour.Data;
						return true;
					}
				}
			}
			data = null;
			return false;
		}

		/// <summary>
		/// This type or any of its parents has the behaviour.
		/// </summary>
		public bool HasBehaviourRecursive(string identifier)
		{
			for (ItemType type = this; type != null; type = type.ParentItemType)
			{
				if (type.HasBehaviour(identifier))
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Some attachment provider box (block-local) overlaps the box.
		/// </summary>
		public bool ProvidesAttachment(BoundsPip box)
		{
			for (int i = 0; i < AttachmentProviders.Count; i++)
			{
				if (AttachmentProviders[i].Box.Intersects(box))
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Nearest attachment provider box the block-local ray hits, with the box side it enters through.
		/// </summary>
		public bool HitsAttachmentProvider(RayPip ray, out float distance, out VoxelSide side)
		{
			distance = float.MaxValue;
			side = VoxelSide.None;
			for (int i = 0; i < AttachmentProviders.Count; i++)
			{
				BoundsPip box = AttachmentProviders[i].Box;
				if (box.IntersectRay(ray, out float hit) && hit < distance)
				{
					distance = hit;
					side = VoxelPhysics.GetSide(box, ray.Origin + ray.Direction * hit);
				}
			}
			return side != VoxelSide.None;
		}

		public class Behaviour
		{
			public string Identifier { get; }

			/// <summary>
			/// The behaviour's JSON ("identifier" plus its settings); empty for a bare identifier.
			/// </summary>
			public JObject Data { get; }

			public Behaviour(JObject data)
			{
				Data = data ?? new JObject();
				Identifier = Data.Value<string>("identifier");
			}

			public Behaviour(string identifier)
			{
				Identifier = identifier;
				Data = new JObject();
			}
		}

		public class ItemMeshSettings
		{
			public int MeshFileID { get; set; }
			public Matrix4x4 MeshRotation { get; set; }
			public bool FlipXHandedness { get; set; }
		}

		/// <summary>
		/// A block-local box; ImpactsPhysics boxes collide with bodies, ImpactsRayCasts boxes are hit by selection rays.
		/// </summary>
		public readonly struct Collider
		{
			public readonly BoundsPip Box;
			public readonly bool ImpactsPhysics;
			public readonly bool ImpactsRayCasts;

			public Collider(BoundsPip box, bool impactsPhysics, bool impactsRayCasts)
			{
				Box = box;
				ImpactsPhysics = impactsPhysics;
				ImpactsRayCasts = impactsRayCasts;
			}
		}

		public readonly struct AttachmentProviderCollider
		{
			public readonly BoundsPip Box;

			public AttachmentProviderCollider(BoundsPip box)
			{
				Box = box;
			}
		}

		/// <summary>
		/// A box that must touch an attachment provider of the neighbour at Offset.
		/// </summary>
		public readonly struct AttachmentRequirementCollider
		{
			public readonly BoundsPip Box;
			public readonly Vector3Byte Offset;

			public AttachmentRequirementCollider(BoundsPip box, Vector3Byte offset)
			{
				Box = box;
				Offset = offset;
			}
		}
	}
}
