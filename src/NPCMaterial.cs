/*
 * Hands out small integer IDs for NPC material sets and caches both the sets and the ID chosen for
 * each NPC type. GetID keys materialIdxLUT by the type's Type value. On a miss it finds or builds
 * an entry in loadedMaterials and records its index, which the ID getters then read. Each entry
 * holds a base material, a ragdoll copy with the DISABLE_NPC_ANIMATION keyword and a player copy
 * with ENABLE_HEAD_AIM. Loading the main menu destroys them all and empties both tables, so IDs
 * obtained before that point are no longer valid.
 */
using ColonySurvival.Client;
using Client.NPCs;
using ModLoader;
using Welremex.Collections;
using UnityEngine;

[ModManager]
public static class NPCMaterial
{
	/// <summary>
	/// Texture IDs are filled in only for textured entries, and later textured types are matched
	/// against them; animated entries leave them at their defaults.
	/// </summary>
	private struct LoadedMaterial
	{
		public FileTable.FileID Albedo;

		public FileTable.FileID Normal;

		public FileTable.FileID SpecialTexture1;

		public bool IsVertex;

		public Material material;

		public Material materialRagdoll;

		public Material materialPlayer;
	}

	/// <summary>
	/// Index into loadedMaterials, valid until the next main-menu clear.
	/// </summary>
	public struct MaterialID
	{
		public ushort Index;
	}

	private static StructList<LoadedMaterial> loadedMaterials = new StructList<LoadedMaterial>(16);

	private static Hashmap<ushort, MaterialID> materialIdxLUT = new Hashmap<ushort, MaterialID>(16);

	public static MaterialID GetID(NPCType npcType)
	{
		if (materialIdxLUT.TryGetValue(npcType.Type, out var cachedID))
		{
			return cachedID;
		}
		INPCTypeSettings rawSettings = npcType.GetRawSettings();
		// Monster types take their material from their animation mesh. An entry flagged IsVertex
		// is reused if one exists; otherwise a new set is built and appended.
		if (rawSettings is NPCTypeMonsterSettings monsterSettings)
		{
			AnimationManager.MeshID animationMeshID = monsterSettings.GetAnimationMeshID();
			AnimationManager.GetMeshData(animationMeshID);
			for (int i = 0; i < loadedMaterials.Count; i++)
			{
				if (loadedMaterials[i].IsVertex)
				{
					MaterialID existingID = new MaterialID
					{
						Index = (ushort)i
					};
					materialIdxLUT.Insert(npcType.Type, existingID);
					return existingID;
				}
			}
			Material baseMaterial = AnimationManager.GetNPCMaterialBase(animationMeshID);
			Material ragdollMaterial = new Material(baseMaterial);
			ragdollMaterial.EnableKeyword("DISABLE_NPC_ANIMATION");
			Material playerMaterial = new Material(baseMaterial);
			playerMaterial.EnableKeyword("ENABLE_HEAD_AIM");
			LoadedMaterial loaded = new LoadedMaterial
			{
				material = baseMaterial,
				materialRagdoll = ragdollMaterial,
				materialPlayer = playerMaterial
			};
			// The new index is the count before Add, e.g. with three entries already present the
			// new set becomes index 3.
			MaterialID newID = new MaterialID
			{
				Index = (ushort)loadedMaterials.Count
			};
			materialIdxLUT.Insert(npcType.Type, newID);
			loadedMaterials.Add(loaded);
			return newID;
		}
		if (rawSettings is NPCTypeNormalSettings normalSettings)
		{
			// Normal types with an animation mesh follow the same path as monsters; the rest fall
			// through to texture-based sharing.
			if (normalSettings.TryGetAnimationMeshID(out var meshID))
			{
				AnimationManager.GetMeshData(meshID);
				for (int j = 0; j < loadedMaterials.Count; j++)
				{
					if (loadedMaterials[j].IsVertex)
					{
						MaterialID existingID = new MaterialID
						{
							Index = (ushort)j
						};
						materialIdxLUT.Insert(npcType.Type, existingID);
						return existingID;
					}
				}
				Material animatedBase = AnimationManager.GetNPCMaterialBase(meshID);
				Material animatedRagdoll = new Material(animatedBase);
				animatedRagdoll.EnableKeyword("DISABLE_NPC_ANIMATION");
				Material animatedPlayer = new Material(animatedBase);
				animatedPlayer.EnableKeyword("ENABLE_HEAD_AIM");
				LoadedMaterial animatedLoaded = new LoadedMaterial
				{
					material = animatedBase,
					materialRagdoll = animatedRagdoll,
					materialPlayer = animatedPlayer
				};
				MaterialID animatedID = new MaterialID
				{
					Index = (ushort)loadedMaterials.Count
				};
				materialIdxLUT.Insert(npcType.Type, animatedID);
				loadedMaterials.Add(animatedLoaded);
				return animatedID;
			}
			FileTable.FileID albedoTexture = NPCTypeNormalSettings.AlbedoTexture;
			FileTable.FileID normalTexture = NPCTypeNormalSettings.NormalTexture;
			FileTable.FileID specialTexture = NPCTypeNormalSettings.SpecialTexture1;
			// Types with the same albedo, normal and special texture IDs share one entry, so a
			// match returns that index without creating materials.
			for (int k = 0; k < loadedMaterials.Count; k++)
			{
				LoadedMaterial loadedMaterial = loadedMaterials[k];
				if (loadedMaterial.Albedo == albedoTexture && loadedMaterial.Normal == normalTexture && loadedMaterial.SpecialTexture1 == specialTexture)
				{
					MaterialID existingID = new MaterialID
					{
						Index = (ushort)k
					};
					materialIdxLUT.Insert(npcType.Type, existingID);
					return existingID;
				}
			}
			// The three textures are bound before the copies are made, so the ragdoll and player
			// variants inherit them; a texture missing from the file table is bound as null.
			Material texturedBase = AnimationManager.GetNPCMaterialBase(AnimationManager.BririvanID);
			texturedBase.SetTexture("_MainTex", GetTexture(albedoTexture));
			texturedBase.SetTexture("_BumpMap", GetTexture(normalTexture));
			texturedBase.SetTexture("_SpecialMap1", GetTexture(specialTexture));
			Material texturedRagdoll = new Material(texturedBase);
			texturedRagdoll.EnableKeyword("DISABLE_NPC_ANIMATION");
			Material texturedPlayer = new Material(texturedBase);
			texturedPlayer.EnableKeyword("ENABLE_HEAD_AIM");
			LoadedMaterial texturedLoaded = new LoadedMaterial
			{
				Albedo = albedoTexture,
				Normal = normalTexture,
				SpecialTexture1 = specialTexture,
				material = texturedBase,
				materialRagdoll = texturedRagdoll,
				materialPlayer = texturedPlayer
			};
			MaterialID texturedID = new MaterialID
			{
				Index = (ushort)loadedMaterials.Count
			};
			materialIdxLUT.Insert(npcType.Type, texturedID);
			loadedMaterials.Add(texturedLoaded);
			return texturedID;
		}
		// Any other settings type gets the default ID, index 0. Nothing is cached for it, so each
		// call repeats the type checks.
		return default(MaterialID);
	}

	/// <summary>
	/// No lookup happens here, so id must come from GetID since the last clear.
	/// </summary>
	public static Material GetMaterial(MaterialID id)
	{
		return loadedMaterials[id.Index].material;
	}

	public static Material GetMaterialRagdoll(MaterialID id)
	{
		return loadedMaterials[id.Index].materialRagdoll;
	}

	public static Material GetMaterialPlayer(MaterialID id)
	{
		return loadedMaterials[id.Index].materialPlayer;
	}

	public static Material GetMaterialRagdoll(NPCType npcType)
	{
		return GetMaterialRagdoll(GetID(npcType));
	}

	public static Material GetMaterial(NPCType npcType)
	{
		return GetMaterial(GetID(npcType));
	}

	/// <summary>
	/// Runs when the main menu loads; after every material is destroyed and both tables are
	/// emptied, the next GetID call rebuilds from scratch.
	/// </summary>
	[ModCallback(EModCallbackType.OnMainMenuLoaded, "welremex.client.clearnpcmaterial")]
	private static void ClearNPCMaterial()
	{
		for (int i = 0; i < loadedMaterials.Count; i++)
		{
			UnityEngine.Object.Destroy(loadedMaterials[i].material);
			UnityEngine.Object.Destroy(loadedMaterials[i].materialRagdoll);
			UnityEngine.Object.Destroy(loadedMaterials[i].materialPlayer);
		}
		loadedMaterials.Clear();
		materialIdxLUT.Clear();
	}

	/// <summary>
	/// Returns null when the world's file table has no texture for the ID.
	/// </summary>
	private static Texture2D GetTexture(FileTable.FileID path)
	{
		if (GameManager.WorldContext.Files.TryGetData<Texture2D>(path, out var textureObject))
		{
			return textureObject;
		}
		return null;
	}
}
