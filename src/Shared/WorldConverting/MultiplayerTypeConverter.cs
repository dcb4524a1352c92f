using System.IO;
using Shared.UI.Localization;
using Steamworks;

namespace Shared.WorldConverting
{
	/// <summary>
	/// Switches a saved world between singleplayer and coop in its worldconfig.json: the world type and the Steam
	/// account that plays it alone.
	/// </summary>
	public class MultiplayerTypeConverter
	{
		readonly string worldPath;
		readonly EDifficultySetting? difficulty;

		/// <summary>
		/// world is a folder path, or a world name under gamedata/savegames.
		/// </summary>
		public MultiplayerTypeConverter(string world)
		{
			worldPath = Path.IsPathRooted(world) || world.Replace('\\', '/').StartsWith("gamedata/") ? world : Path.Combine("gamedata/savegames", world);
		}

		public MultiplayerTypeConverter(string world, EDifficultySetting difficulty) : this(world)
		{
			this.difficulty = difficulty;
		}

		/// <summary>
		/// A coop world played alone becomes Mixed, owned by this account.
		/// </summary>
		public void PlayMultiplayerAsSingleplayer(CSteamID player)
		{
			Convert(WorldConfigFile.GlobalDataType.Mixed, player);
		}

		public void ConvertSinglePlayerToMultiplayer(CSteamID host)
		{
			Convert(WorldConfigFile.GlobalDataType.Coop, host);
		}

		void Convert(int worldType, CSteamID player)
		{
			var config = WorldConfigFile.Deserialize(worldPath) ?? new WorldConfigFile();
			config.WorldType = worldType;
			config.SingleplayerSteamID = player.m_SteamID;
			if (difficulty.HasValue)
			{
				config.Difficulty = difficulty.Value.ToString();
			}
			config.Serialize(null, worldPath, false);
			Welremex.Log.Write($"Converted {worldPath} to world type {worldType}");
		}
	}
}
