/*
 * Holds the settings for a monster NPC type, filled in by NPCType.ParseSettings. The animation
 * mesh ID is resolved from the world file table once and then cached. A failed lookup logs a
 * warning and caches 0, so it is never retried. LocalizedName reads "npcs." plus the key and
 * returns an empty string when no entry exists.
 */
using ColonySurvival.Client;
using Welremex;

namespace Client.NPCs
{
	public class NPCTypeMonsterSettings : INPCTypeSettings
	{
		public ushort type;
		public string key;
		public float movementSpeed;
		public FileTable.FileID meshID;
		public float rootOffsetY;

		public string Key => key;

		private AnimationManager.MeshID? animMeshID;

		public AnimationManager.MeshID GetAnimationMeshID()
		{
			if (!animMeshID.HasValue)
			{
				if (GameManager.WorldContext.Files.TryGetData<int>(meshID, out int guid))
				{
					animMeshID = new AnimationManager.MeshID(guid);
				}
				else
				{
					Log.WriteWarning("Failed to get actual meshID for monster settings " + key);
					animMeshID = new AnimationManager.MeshID(0);
				}
			}

			return animMeshID.Value;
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
				return "";
			}
		}
	}
}
