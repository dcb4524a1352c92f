/*
 * Holds the settings for a normal NPC type. The three static texture IDs are shared by every
 * normal type and are overwritten each time ParseSettings runs.
 */
using ColonySurvival.Client;
using Welremex;
using UnityEngine;

namespace Client.NPCs
{
	public class NPCTypeNormalSettings : INPCTypeSettings
	{
		public static FileTable.FileID AlbedoTexture;
		public static FileTable.FileID NormalTexture;
		public static FileTable.FileID SpecialTexture1;

		public ushort type;
		public string key;
		public float movementSpeed;
		public Color32 maskColor0;
		public Color32 maskColor1;
		public FileTable.FileID meshID;
		public float rootOffsetY;

		public string LocaleKey => "npcs." + key;
		public string Key => key;

		private AnimationManager.MeshID? animMeshID;

		/// <summary>
		/// A negative meshID means there is no mesh, so the method returns false without caching
		/// anything. Otherwise the ID is resolved once and cached. A failed lookup logs a warning
		/// and caches 0, but still returns true.
		/// </summary>
		public bool TryGetAnimationMeshID(out AnimationManager.MeshID resultMeshID)
		{
			if (meshID.value < 0)
			{
				resultMeshID = default(AnimationManager.MeshID);
				return false;
			}

			if (!animMeshID.HasValue)
			{
				if (GameManager.WorldContext.Files.TryGetData<int>(meshID, out int guid))
				{
					animMeshID = new AnimationManager.MeshID(guid);
				}
				else
				{
					Log.WriteWarning("Failed to get actual meshID for npc settings " + key);
					animMeshID = new AnimationManager.MeshID(0);
				}
			}

			resultMeshID = animMeshID.Value;
			return true;
		}

		public string LocalizedName
		{
			get
			{
				string localeKey = "npcs." + key;
				if (Welremex.UI.Localization.Locale.TryGetTranslation(localeKey, out string localized))
				{
					return localized;
				}

				Log.WriteWarning("Missing locale entry " + localeKey);
				// Falls back to the raw key, unlike the monster settings, which return an empty
				// string.
				return key;
			}
		}
	}
}
