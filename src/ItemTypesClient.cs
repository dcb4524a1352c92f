/*
 * Decodes the server's compressed item-type table and keeps client-side tables, indexed by item
 * type, for rendering, lighting, rotation, NPC height and per-block actions. ReadTypes reads the
 * stream one field at a time for all types: every index first, then every name, and so on. It
 * sizes the index-based arrays from the largest index and queues registration in batches that run
 * after the file table is loaded. The nested registration callback fills the lighting, meshing,
 * rotation and NPC-height tables and hooks tool actions for some behaviours. Clear resets the
 * managed tables, OnQuit frees the native buffers, and SpecialLoad, SpecialRemove and OnDestroy
 * read this state during play.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ColonySurvival.Client.Scenes.Ingame.FirstPerson;
using ColonySurvival.Client.UI.Ingame;
using Newtonsoft.Json.Linq;
using Welremex;
using Welremex.Collections;
using Welremex.Collections.Native;
using Scenes.ConnectionScreen;
using ColonySurvival.Client.Scenes.Ingame.FirstPerson;
using Shared;
using Unity.Collections;
using UnityEngine;
using Vector3Int = Welremex.Vector3Int;

[ModLoader.ModManager]
public static class ItemTypesClient
{
	/// <summary>
	/// Item indices of a rotatable type's variant for each horizontal direction; a field left at 0
	/// means no variant was named for that direction.
	/// </summary>
	public struct RotatableSubTypes
	{
		public ushort typeXPlus;

		public ushort typeXMinus;

		public ushort typeZPlus;

		public ushort typeZMinus;
	}

	/// <summary>
	/// Pairs add and remove handlers for one block type; either handler may be null, and the
	/// matching Invoke method then does nothing.
	/// </summary>
	public class ItemAction
	{
		private Action<Vector3Int, ushort> OnAdd;

		private Action<Vector3Int, ushort> OnRemove;

		public ItemAction(Action<Vector3Int, ushort> onAdd, Action<Vector3Int, ushort> onRemove)
		{
			OnAdd = onAdd;
			OnRemove = onRemove;
		}

		public void InvokeAdd(Vector3Int position, ushort type)
		{
			OnAdd?.Invoke(position, type);
		}

		public void InvokeRemove(Vector3Int position, ushort type)
		{
			OnRemove?.Invoke(position, type);
		}
	}

	private class Callbacks : ModLoaderInterfaces.IOnQuit, ModLoaderInterfaces.IModCallbackConsumer, ModLoaderInterfaces.IOnItemTypeRegistered
	{
		/// <summary>
		/// Each native array is disposed only if it is allocated, so quitting before any ReadTypes,
		/// or after the buffers were already freed, skips the Dispose calls.
		/// </summary>
		public void OnQuit()
		{
			if (NativeSolidMeshingMaskByType.IsAllocated)
			{
				NativeSolidMeshingMaskByType.Dispose();
			}
			if (NativeLightingTransparency.IsAllocated)
			{
				NativeLightingTransparency.Dispose();
			}
			if (NativeRequiresSpecialAction.IsAllocated)
			{
				NativeRequiresSpecialAction.Dispose();
			}
		}

		[ModLoader.ModCallback("welremex.client.processitemtype")]
		public void OnItemTypeRegistered(ItemTypes.ItemType rawType)
		{
			NativeLightingTransparency[rawType.ItemIndex] = rawType.LightingTransparency;
			// Each face falls back first to SideAll and then to the texture named "error"; for
			// example, SideXPlus null and SideAll "stone" gives the stone UVs for X+.
			Rendering.AddMapping(rawType.ItemIndex, Rendering.BlockSide.XPlus, rawType.Color, TerrainMaterial.GetUVs(rawType.SideXPlus ?? rawType.SideAll ?? "error"));
			Rendering.AddMapping(rawType.ItemIndex, Rendering.BlockSide.XMinus, rawType.Color, TerrainMaterial.GetUVs(rawType.SideXMinus ?? rawType.SideAll ?? "error"));
			Rendering.AddMapping(rawType.ItemIndex, Rendering.BlockSide.YPlus, rawType.Color, TerrainMaterial.GetUVs(rawType.SideYPlus ?? rawType.SideAll ?? "error"));
			Rendering.AddMapping(rawType.ItemIndex, Rendering.BlockSide.YMinus, rawType.Color, TerrainMaterial.GetUVs(rawType.SideYMinus ?? rawType.SideAll ?? "error"));
			Rendering.AddMapping(rawType.ItemIndex, Rendering.BlockSide.ZPlus, rawType.Color, TerrainMaterial.GetUVs(rawType.SideZPlus ?? rawType.SideAll ?? "error"));
			Rendering.AddMapping(rawType.ItemIndex, Rendering.BlockSide.ZMinus, rawType.Color, TerrainMaterial.GetUVs(rawType.SideZMinus ?? rawType.SideAll ?? "error"));
			if (rawType.IsRotatable)
			{
				Rotatable[rawType.ItemIndex] = true;
				RotatableSubTypes subTypes = default(RotatableSubTypes);
				if (rawType.RotatedXPlus != null)
				{
					subTypes.typeXPlus = ItemTypes.IndexLookup.GetIndex(rawType.RotatedXPlus);
				}
				if (rawType.RotatedXMinus != null)
				{
					subTypes.typeXMinus = ItemTypes.IndexLookup.GetIndex(rawType.RotatedXMinus);
				}
				if (rawType.RotatedZPlus != null)
				{
					subTypes.typeZPlus = ItemTypes.IndexLookup.GetIndex(rawType.RotatedZPlus);
				}
				if (rawType.RotatedZMinus != null)
				{
					subTypes.typeZMinus = ItemTypes.IndexLookup.GetIndex(rawType.RotatedZMinus);
				}
				// An entry is stored only when at least one variant name resolved to a nonzero
				// index, so a rotatable type with no usable variants is flagged in Rotatable but
				// has no RotatableData entry.
				if (subTypes.typeXPlus != 0 || subTypes.typeXMinus != 0 || subTypes.typeZPlus != 0 || subTypes.typeZMinus != 0)
				{
					RotatableData.Add(rawType.ItemIndex, subTypes);
				}
			}
			if (rawType.Mesh != null)
			{
				JArray colors = null;
				// Colors stay null when the type has no custom data node or the node has no
				// "colors" array.
				rawType.CustomDataNode?.TryGetValue<JArray>("colors", out colors);
				// The mesh takes its UVs from the X+ face texture, with the same fallback chain as
				// the faces above.
				Vector2 compressedUV = Rendering.CompressUV(TerrainMaterial.GetUVs(rawType.SideXPlus ?? rawType.SideAll ?? "error"));
				MeshImporter.MeshSettings meshSettings = new MeshImporter.MeshSettings(new FileTable.FileID(rawType.Mesh.MeshFileID), colors, compressedUV, rawType.Mesh.FlipXHandedness, rawType.Color);
				meshSettings.DebugStr = rawType.Name;
				Rendering.LoadMesh(rawType.ItemIndex, meshSettings);
				// Clears the solid-mask byte that ReadTypes set from IsSolid, so every mesh type
				// ends with 0 in the meshing mask.
				NativeSolidMeshingMaskByType[rawType.ItemIndex] = 0;
			}
			// Casts a ray down from y = 0.5 through every physics collider and keeps the nearest
			// hit. For example, a box topped at y = 0 is hit at distance 0.5, which stores an
			// offset of 0.5. With no hit, minDistance stays 1 and the offset is 0.
			if (rawType.CollidersAnyPhysics)
			{
				float minDistance = 1f;
				for (int i = 0; i < rawType.Colliders.Count; i++)
				{
					if (rawType.Colliders[i].ImpactsPhysics)
					{
						Bounds bounds = default(Bounds);
						bounds.SetMinMax(rawType.Colliders[i].Box.Min, rawType.Colliders[i].Box.Max);
						// Growing size by 0.25 widens the box by 0.125 on each side in X and Z, so
						// boxes slightly off the centre column still catch the vertical ray.
						bounds.size += new Vector3(0.25f, 0f, 0.25f);
						if (bounds.IntersectRay(new Ray(Vector3.up * 0.5f, Vector3.down), out var distance))
						{
							minDistance = Welremex.Math.Min(minDistance, distance);
						}
					}
				}
				NPCHeightOffsets[rawType.ItemIndex] = 1f - minDistance;
			}
			// Types without behaviours stop here; only the three identifiers below hook a
			// hit-triggered build action, and any other identifier is ignored.
			if (rawType.AttachedBehaviours == null || rawType.AttachedBehaviours.Length == 0)
			{
				return;
			}
			ItemTypes.ItemType.Behaviour[] attachedBehaviours = rawType.AttachedBehaviours;
			for (int j = 0; j < attachedBehaviours.Length; j++)
			{
				switch (attachedBehaviours[j].Identifier)
				{
				case "pointtrader":
					ToolActionManager.AddToolOnBuild(rawType.ItemIndex, ToolAction.TriggerType.HitType, OnHitTraderBlock);
					break;
				case "statisticsboard":
					ToolActionManager.AddToolOnBuild(rawType.ItemIndex, ToolAction.TriggerType.HitType, ToolActionManager.Implementations.OnBuild.OpenStatisticsInterface);
					break;
				case "toolshop":
					ToolActionManager.AddToolOnBuild(rawType.ItemIndex, ToolAction.TriggerType.HitType, OnHitToolshop);
					break;
				}
			}
		}

		/// <summary>
		/// Does nothing for clicks already consumed, clicks during build cooldown, or when the
		/// inventory selection index is -2. Otherwise it marks the click as consumed by UI and
		/// opens the merchant popup.
		/// </summary>
		public void OnHitTraderBlock(PlayerClickedData data)
		{
			if (!data.IsConsumed && !data.OnBuildCooldown)
			{
				if (Inventory.GetSelectionIndex() == -2)
				{
					return;
				}
				data.ConsumedType = PlayerClickedData.EConsumedType.TriggeredUI;
				ManagementObject.ActivatePopup("MerchantUI");
			}
		}

		/// <summary>
		/// Same rules as the trader handler, but it opens the tool shop popup.
		/// </summary>
		public void OnHitToolshop(PlayerClickedData data)
		{
			if (!data.IsConsumed && !data.OnBuildCooldown)
			{
				if (Inventory.GetSelectionIndex() == -2)
				{
					return;
				}
				data.ConsumedType = PlayerClickedData.EConsumedType.TriggeredUI;
				ManagementObject.ActivatePopup("ToolshopUI");
			}
		}
	}

	/// <summary>
	/// Filled during registration, and only for rotatable types that have at least one resolved
	/// variant.
	/// </summary>
	public static Dictionary<ushort, RotatableSubTypes> RotatableData = new Dictionary<ushort, RotatableSubTypes>();

	/// <summary>
	/// Allocated with one slot per item index in ReadTypes and set to null by Clear; SpecialLoad
	/// and SpecialRemove index it directly.
	/// </summary>
	public static bool[] HasCustomMesh;

	/// <summary>
	/// One flag per item index, reallocated in ReadTypes and set true during registration for
	/// rotatable types.
	/// </summary>
	public static bool[] Rotatable;

	/// <summary>
	/// Only types with physics-affecting colliders get an entry; GetNPCHeightOffset returns 0 for
	/// all other types.
	/// </summary>
	private static Dictionary<ushort, float> NPCHeightOffsets = new Dictionary<ushort, float>();

	/// <summary>
	/// Filled by RegisterItemAction and used by SpecialLoad and SpecialRemove.
	/// </summary>
	private static Dictionary<ushort, ItemAction> ActionTable = new Dictionary<ushort, ItemAction>();

	/// <summary>
	/// One byte per item index, set to 1 by RegisterItemAction. Like the two arrays below, it is
	/// reallocated zeroed on every ReadTypes and disposed on quit.
	/// </summary>
	public static UnsafeNativeArray<byte, UnsafePersistentAllocator> NativeRequiresSpecialAction;

	/// <summary>
	/// Filled during registration from each type's lighting transparency.
	/// </summary>
	public static UnsafeNativeArray<byte, UnsafePersistentAllocator> NativeLightingTransparency;

	/// <summary>
	/// Set to 1 for solid types while reading flags, and reset to 0 for types that have a mesh.
	/// </summary>
	public static UnsafeNativeArray<byte, UnsafePersistentAllocator> NativeSolidMeshingMaskByType;

	/// <summary>
	/// True when the server stream ended before the attachment sections.
	/// </summary>
	public static bool UseLegacyAttachment;

	/// <summary>
	/// The payload is laid out field by field: each Foreach reads one field for every type in
	/// index-read order. Every section must therefore be read in exactly the order the server
	/// writes it; adding, skipping or reordering one shifts all the reads after it.
	/// </summary>
	public static void ReadTypes(ByteReader comp)
	{
		using ByteReader reader = comp.ReadCompressed();
		int typeCount = (int)reader.ReadVariableUInt();
		ItemTypes.ItemType[] types = new ItemTypes.ItemType[typeCount];
		for (int i = 0; i < types.Length; i++)
		{
			types[i] = new ItemTypes.ItemType();
		}
		Dictionary<ushort, string> typeMapping = new Dictionary<ushort, string>(typeCount);
		Action<Action<ItemTypes.ItemType>> Foreach = delegate(Action<ItemTypes.ItemType> action)
		{
			for (int index = 0; index < types.Length; index++)
			{
				action(types[index]);
			}
		};
		Foreach(delegate(ItemTypes.ItemType type)
		{
			type.ItemIndex = reader.ReadVariableUShort();
		});
		// Max needs at least one type. Arrays are indexed directly by ItemIndex, so indices up to
		// 300 give an array size of 301 even if some indices are unused.
		ushort maxIndex = types.Max<ItemTypes.ItemType, ushort>((ItemTypes.ItemType type) => type.ItemIndex);
		int arraySize = maxIndex + 1;
		HasCustomMesh = new bool[arraySize];
		// The old buffer is disposed before the new one is allocated, so a second ReadTypes does
		// not leak the first. ClearMemory starts every byte at 0.
		if (NativeRequiresSpecialAction.IsAllocated)
		{
			NativeRequiresSpecialAction.Dispose();
		}
		NativeRequiresSpecialAction = new UnsafeNativeArray<byte, UnsafePersistentAllocator>(arraySize, NativeArrayOptions.ClearMemory);
		if (NativeSolidMeshingMaskByType.IsAllocated)
		{
			NativeSolidMeshingMaskByType.Dispose();
		}
		NativeSolidMeshingMaskByType = new UnsafeNativeArray<byte, UnsafePersistentAllocator>(arraySize, NativeArrayOptions.ClearMemory);
		if (NativeLightingTransparency.IsAllocated)
		{
			NativeLightingTransparency.Dispose();
		}
		NativeLightingTransparency = new UnsafeNativeArray<byte, UnsafePersistentAllocator>(arraySize, NativeArrayOptions.ClearMemory);
		Rotatable = new bool[arraySize];
		Foreach(delegate(ItemTypes.ItemType type)
		{
			type.Name = reader.ReadString();
			// typeMapping is complete only after this pass, so it must come before every
			// ReadOptional call.
			typeMapping[type.ItemIndex] = type.Name;
		});
		// A negative value means no reference and returns null. Otherwise the value is an item
		// index whose name was read above; for example, 5 returns the name of type 5, while an
		// unknown index makes the dictionary lookup throw.
		string ReadOptional()
		{
			int mappedIndex = reader.ReadVariableInt();
			return (mappedIndex >= 0) ? typeMapping[(ushort)mappedIndex] : null;
		}
		Foreach(delegate(ItemTypes.ItemType type)
		{
			type.MaxStackSize = reader.ReadVariableUShort();
		});
		Foreach(delegate(ItemTypes.ItemType type)
		{
			type.LightingTransparency = reader.ReadU8();
		});
		Foreach(delegate(ItemTypes.ItemType type)
		{
			type.PathingImpact = (ItemTypes.EPathingImpact)reader.ReadU8();
		});
		Foreach(delegate(ItemTypes.ItemType type)
		{
			type.DestructionTime = reader.ReadVariableInt();
		});
		Foreach(delegate(ItemTypes.ItemType type)
		{
			type.TypeFlags = (ItemTypes.ItemTypeFlags)reader.ReadU8();
			if (type.IsSolid)
			{
				NativeSolidMeshingMaskByType[type.ItemIndex] = 1;
			}
		});
		Foreach(delegate(ItemTypes.ItemType type)
		{
			type.BlockFertility = (ItemTypes.EFertileState)reader.ReadU8();
		});
		Foreach(delegate(ItemTypes.ItemType type)
		{
			type.RequiredFertilityBelow = (ItemTypes.EFertileState)reader.ReadU8();
		});
		Foreach(delegate(ItemTypes.ItemType type)
		{
			type.ColonyPointsMeal = reader.ReadVariableUShort();
		});
		Foreach(delegate(ItemTypes.ItemType type)
		{
			type.SanctifiedPointsMeal = reader.ReadVariableUShort();
		});
		Foreach(delegate(ItemTypes.ItemType type)
		{
			if (reader.ReadBool())
			{
				type.SetCustomDataNode(JSONHelper.DeserializeToToken(reader) as JObject);
			}
		});
		// Tag 0 reads a JSON object and tag 1 reads a plain string identifier; any other tag
		// leaves that slot null.
		Foreach(delegate(ItemTypes.ItemType type)
		{
			if (reader.ReadBool())
			{
				ItemTypes.ItemType.Behaviour[] behaviours = new ItemTypes.ItemType.Behaviour[reader.ReadVariableInt()];
				for (int index = 0; index < behaviours.Length; index++)
				{
					switch (reader.ReadVariableInt())
					{
					case 0:
						behaviours[index] = new ItemTypes.ItemType.Behaviour(JSONHelper.DeserializeToToken(reader) as JObject);
						break;
					case 1:
						behaviours[index] = new ItemTypes.ItemType.Behaviour(reader.ReadString());
						break;
					}
				}
				type.SetBehaviours(behaviours);
			}
		});
		// Mesh rotation matrices form a shared table that the mesh section refers to by index, so
		// this table must be read before that section.
		Matrix4x4[] matrices = new Matrix4x4[reader.ReadVariableInt()];
		for (int matrixIndex = 0; matrixIndex < matrices.Length; matrixIndex++)
		{
			matrices[matrixIndex] = reader.ReadMatrix4x4();
		}
		_ = GameManager.WorldContext;
		Foreach(delegate(ItemTypes.ItemType type)
		{
			if (reader.ReadBool())
			{
				int meshFileID = reader.ReadVariableInt();
				Matrix4x4 meshRotation = matrices[reader.ReadVariableInt()];
				bool flipXHandedness = reader.ReadBool();
				type.Mesh = new ItemTypes.ItemType.ItemMeshSettings
				{
					MeshFileID = meshFileID,
					MeshRotation = meshRotation,
					FlipXHandedness = flipXHandedness
				};
			}
		});
		Foreach(delegate(ItemTypes.ItemType type)
		{
			type.Icon = FileTable.FileID.ReadFrom(reader);
		});
		Foreach(delegate(ItemTypes.ItemType type)
		{
			type.OnRemoveAudio = reader.ReadOptionalString();
		});
		Foreach(delegate(ItemTypes.ItemType type)
		{
			type.OnPlaceAudio = reader.ReadOptionalString();
		});
		// Parent and rotated variants are sent as type indices and resolved back to names through
		// ReadOptional.
		Foreach(delegate(ItemTypes.ItemType type)
		{
			type.ParentType = ReadOptional();
		});
		Foreach(delegate(ItemTypes.ItemType type)
		{
			if (reader.ReadBool())
			{
				type.RotatedXPlus = ReadOptional();
				type.RotatedXMinus = ReadOptional();
				type.RotatedZPlus = ReadOptional();
				type.RotatedZMinus = ReadOptional();
			}
		});
		Foreach(delegate(ItemTypes.ItemType type)
		{
			if (reader.ReadBool())
			{
				type.SideAll = reader.ReadOptionalString();
				type.SideXPlus = reader.ReadOptionalString();
				type.SideXMinus = reader.ReadOptionalString();
				type.SideYPlus = reader.ReadOptionalString();
				type.SideYMinus = reader.ReadOptionalString();
				type.SideZPlus = reader.ReadOptionalString();
				type.SideZMinus = reader.ReadOptionalString();
			}
		});
		Foreach(delegate(ItemTypes.ItemType type)
		{
			if (reader.ReadBool())
			{
				int capacity = reader.ReadVariableInt();
				type.Categories = new List<string>(capacity);
				for (int index = 0; index < capacity; index++)
				{
					type.Categories.Add(reader.ReadString());
				}
			}
		});
		// Types without an explicit RGBA colour default to white.
		Foreach(delegate(ItemTypes.ItemType type)
		{
			if (reader.ReadBool())
			{
				type.Color = new Color32(reader.ReadU8(), reader.ReadU8(), reader.ReadU8(), reader.ReadU8());
			}
			else
			{
				type.Color = Color.white;
			}
		});
		Foreach(delegate(ItemTypes.ItemType type)
		{
			// Mode 3 drops one item of another type given by index, mode 2 drops one of this type
			// itself, and mode 1 reads an explicit list. Any other value leaves OnRemoveItems
			// unset. The single drops always have a chance of 1.
			byte dropMode = reader.ReadU8();
			switch (dropMode)
			{
			case 3:
				type.OnRemoveItems = new List<ItemTypes.ItemTypeDrops>(1);
				type.OnRemoveItems.Add(new ItemTypes.ItemTypeDrops(reader.ReadVariableUShort(), 1, 1f));
				break;
			case 2:
				type.OnRemoveItems = new List<ItemTypes.ItemTypeDrops>(1);
				type.OnRemoveItems.Add(new ItemTypes.ItemTypeDrops(type.ItemIndex, 1, 1f));
				break;
			case 1:
			{
				int count = reader.ReadVariableInt();
				type.OnRemoveItems = new List<ItemTypes.ItemTypeDrops>(count);
				for (int index = 0; index < count; index++)
				{
					type.OnRemoveItems.Add(new ItemTypes.ItemTypeDrops(reader));
				}
				break;
			}
			}
		});
		// Box corners form a shared table; each collider and attachment box refers to its two
		// corners by index.
		Vector3[] boxes = new Vector3[reader.ReadVariableInt()];
		for (int boxIndex = 0; boxIndex < boxes.Length; boxIndex++)
		{
			boxes[boxIndex] = reader.ReadVector3Single();
		}
		Foreach(delegate(ItemTypes.ItemType type)
		{
			if (reader.ReadBool())
			{
				int colliderCount = reader.ReadVariableInt();
				type.Colliders = new List<ItemTypes.ItemType.Collider>(colliderCount);
				for (int index = 0; index < colliderCount; index++)
				{
					BoundsPip box = new BoundsPip(boxes[reader.ReadVariableInt()], boxes[reader.ReadVariableInt()]);
					type.Colliders.Add(new ItemTypes.ItemType.Collider(box, reader.ReadBool(), reader.ReadBool()));
				}
			}
		});
		// The assignment records whether the stream ends here; only when it does not are the
		// attachment provider and requirement sections read.
		if (ItemTypesClient.UseLegacyAttachment = reader.AtEnd)
		{
			Log.WriteWarning("Connected to outdated server; please update the server");
		}
		else
		{
			Foreach(delegate(ItemTypes.ItemType type)
			{
				if (reader.ReadBool())
				{
					int capacity = reader.ReadVariableInt();
					type.AttachmentProviders = new StructList<ItemTypes.ItemType.AttachmentProviderCollider>(capacity);
					for (int index = 0; index < capacity; index++)
					{
						BoundsPip box = new BoundsPip(boxes[reader.ReadVariableInt()], boxes[reader.ReadVariableInt()]);
						type.AttachmentProviders.Add(new ItemTypes.ItemType.AttachmentProviderCollider(box));
					}
				}
			});
			Foreach(delegate(ItemTypes.ItemType type)
			{
				if (reader.ReadBool())
				{
					int capacity = reader.ReadVariableInt();
					type.AttachmentRequirements = new StructList<ItemTypes.ItemType.AttachmentRequirementCollider>(capacity);
					for (int index = 0; index < capacity; index++)
					{
						BoundsPip box = new BoundsPip(boxes[reader.ReadVariableInt()], boxes[reader.ReadVariableInt()]);
						// The attachment normal is three signed bytes, one per axis.
						Vector3Byte normal = new Vector3Byte(reader.ReadS8(), reader.ReadS8(), reader.ReadS8());
						type.AttachmentRequirements.Add(new ItemTypes.ItemType.AttachmentRequirementCollider(box, normal));
					}
				}
			});
		}
		// Registration is split into batches of 25 queued actions, with a final action for the
		// remainder. For example, 60 types gives batches 0–24 and 25–49, then 50–59. min and max
		// are fresh locals on each iteration, so every closure keeps its own range.
		for (int j = 0; j < typeCount / 25; j++)
		{
			int min = j * 25;
			int max = (j + 1) * 25;
			ConnectionScreenManager.AddPostFileTableAction(delegate
			{
				for (int index = min; index < max; index++)
				{
					ItemTypes.RegisterType(types[index]);
				}
			});
		}
		ConnectionScreenManager.AddPostFileTableAction(delegate
		{
			// When typeCount is a multiple of 25, start equals typeCount and this loop registers
			// nothing.
			int start = typeCount / 25 * 25;
			for (int index = start; index < typeCount; index++)
			{
				ItemTypes.RegisterType(types[index]);
			}
		});
		// Built-in blocks and the after-definition callback are queued after every registration
		// action.
		ConnectionScreenManager.AddPostFileTableAction(delegate
		{
			BlockTypes.BuiltinBlocks.ReadTypes();
		});
		ConnectionScreenManager.AddPostFileTableAction(delegate
		{
			ModLoader.Callbacks.AfterItemTypesDefined.Invoke();
		});
	}

	/// <summary>
	/// Native buffers are not freed here; the next ReadTypes reallocates them, or OnQuit disposes
	/// them.
	/// </summary>
	public static void Clear()
	{
		ItemTypes._TypeByUShort.Clear();
		RotatableData = new Dictionary<ushort, RotatableSubTypes>();
		HasCustomMesh = null;
		Rotatable = null;
		ActionTable = new Dictionary<ushort, ItemAction>();
		NPCHeightOffsets = new Dictionary<ushort, float>();
		Rendering.ClearItemTypes();
	}

	/// <summary>
	/// Requires NativeRequiresSpecialAction to be allocated and longer than index. A second call
	/// for the same index replaces the earlier action.
	/// </summary>
	public static void RegisterItemAction(ushort index, ItemAction action)
	{
		ActionTable[index] = action;
		NativeRequiresSpecialAction[index] = 1;
	}

	public static float GetNPCHeightOffset(ushort type)
	{
		if (NPCHeightOffsets.TryGetValue(type, out var value))
		{
			return value;
		}
		return 0f;
	}

	/// <summary>
	/// Type 0 returns null without looking up the type.
	/// </summary>
	public static Texture2D GetIconByType(ushort type)
	{
		if (type == 0)
		{
			return null;
		}
		return GetIconByType(ItemTypes.GetType(type));
	}

	public static Texture2D GetIconByType(ItemTypes.ItemType type)
	{
		if (type.ItemIndex == 0)
		{
			return null;
		}
		return GetIconByFileID(type.Icon);
	}

	/// <summary>
	/// A missing icon logs a warning and falls back to the "missingerror" type's icon; if that icon
	/// is missing too, the method returns null.
	/// </summary>
	public static Texture2D GetIconByFileID(FileTable.FileID file)
	{
		if (GameManager.WorldContext.Files.TryGetData<Texture2D>(file, out var value))
		{
			return value;
		}
		Log.WriteWarning("Missing an icon");
		if (GameManager.WorldContext.Files.TryGetData<Texture2D>(ItemTypes.GetType("missingerror").Icon, out value))
		{
			return value;
		}
		return null;
	}

	/// <summary>
	/// Returns false only on the first full-inventory refusal. That call sets the warning flag and
	/// removes nothing, so the next attempt goes ahead; any successful fit check clears the flag
	/// again. The fit check runs only when there is no active colony.
	/// </summary>
	public static bool OnDestroy(PlayerClickedData data)
	{
		PlayerClickedData.VoxelHit voxelHit = data.GetVoxelHit();
		ItemTypes.ItemType type = ItemTypes.GetType(voxelHit.TypeHit);
		if (type.OnRemoveAudio != null)
		{
			AudioManager.Play(voxelHit.BlockHit.Vector, type.OnRemoveAudio, 1f);
		}
		List<ItemTypes.ItemTypeDrops> onRemoveItems = type.OnRemoveItems;
		if (type.IsDestructible)
		{
			if (GameManager.WorldContext.ActiveColony == null)
			{
				bool canAddAll = true;
				if (onRemoveItems != null)
				{
					for (int i = 0; i < onRemoveItems.Count; i++)
					{
						if (!Inventory.CanAdd(onRemoveItems[i].item))
						{
							canAddAll = false;
							break;
						}
					}
				}
				if (canAddAll)
				{
					GameManager.WorldContext.WarnedItemLossBarFull = false;
				}
				else if (!GameManager.WorldContext.WarnedItemLossBarFull)
				{
					GameManager.WorldContext.WarnedItemLossBarFull = true;
					ChatBox.AddText("<color=orange>Inventory is full! New items may be discarded.</color>");
					return false;
				}
			}
			GameAction.MakeBlock(data, isRemove: true);
		}
		else if (onRemoveItems != null)
		{
			for (int j = 0; j < onRemoveItems.Count; j++)
			{
				// Each drop is rolled against its chance; for example, a chance of 0.3 and a roll
				// of 0.2 adds the item. Whatever AddPossible reports it could not add is passed on
				// as leftover to the stockpile.
				if (Welremex.Random.NextDouble() <= onRemoveItems[j].chance && !Inventory.AddPossible(onRemoveItems[j].item, out var leftover, true))
				{
					ItemManagementAction.CreateStockpileProducedHack(leftover);
				}
			}
		}
		return true;
	}

	/// <summary>
	/// Indexes HasCustomMesh by type without bounds checks, so ReadTypes must have run and the type
	/// must be below its array size.
	/// </summary>
	public static void SpecialLoad(Vector3Int position, ushort type)
	{
		if (HasCustomMesh[type])
		{
			WorldRenderer.AddMeshedBlock(position, ItemTypes.GetType(type));
		}
		if (ActionTable.TryGetValue(type, out var value))
		{
			value.InvokeAdd(position, type);
		}
	}

	/// <summary>
	/// Mirrors SpecialLoad: it removes the mesh instance, then runs the remove handler.
	/// </summary>
	public static void SpecialRemove(Vector3Int position, ushort type)
	{
		if (HasCustomMesh[type])
		{
			WorldRenderer.RemoveMeshesBlock(position, ItemTypes.GetType(type));
		}
		if (ActionTable.TryGetValue(type, out var value))
		{
			value.InvokeRemove(position, type);
		}
	}
}
