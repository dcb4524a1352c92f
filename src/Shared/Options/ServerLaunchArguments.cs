using System.Collections.Generic;
using System.ComponentModel;

namespace Shared.Options
{
	public enum EServerNetworkType
	{
		Singleplayer,
		SteamListen,
	}

	/// <summary>
	/// A world to create; the server makes gamedata/savegames/WorldName.
	/// </summary>
	public class NewWorldOptions
	{
		public string WorldName;
		public string Seed;
		public string DifficultyKey;
		public bool DifficultyIsLocked;
		/// <summary>
		/// 1 singleplayer, 2 coop, 0 unrecognised (as WorldConfigFile.GlobalDataType).
		/// </summary>
		public int WorldType;
	}

	public class LoadWorldOptions
	{
		public string WorldName;
	}

	/// <summary>
	/// A workshop scenario copied from WorkshopPath into savegames as WorldName.
	/// </summary>
	public class WorkshopWorldOptions
	{
		public string WorldName;
		public string WorkshopPath;
	}

	/// <summary>
	/// How the server is reached; "{}" gives the defaults (JSONHelper fills missing members from [DefaultValue]).
	/// </summary>
	public class HostingSettingsData
	{
		[DefaultValue(EServerNetworkType.Singleplayer)]
		public EServerNetworkType NetworkType = EServerNetworkType.Singleplayer;
		[DefaultValue("")]
		public string ServerName = "";
		[DefaultValue("")]
		public string ServerPassword = "";
		[DefaultValue(27016)]
		public ushort ServerGamePort = 27016;
	}

	/// <summary>
	/// What the client writes to gamedata/savegames/last_launch_options.json and passes with +server.config.
	/// </summary>
	public class ServerLaunchArguments
	{
		public AutoLaunchArgs AutoLaunchArguments;
		public HostingSettingsData ServerSettings;
		public NewWorldOptions NewOptions;
		public LoadWorldOptions LoadOptions;
		/// <summary>
		/// Workshop id and folder of each subscribed mod; null without Steam.
		/// </summary>
		public List<(ulong id, string path)> ModLocations;

		/// <summary>
		/// The world this launch creates or loads; null when neither is set.
		/// </summary>
		public string GetWorldName()
		{
			return NewOptions?.WorldName ?? LoadOptions?.WorldName;
		}

		/// <summary>
		/// Set when the client starts the server itself.
		/// </summary>
		public class AutoLaunchArgs
		{
			/// <summary>
			/// The client's process; the server quits when it is gone.
			/// </summary>
			public int ParentProcessID;
			/// <summary>
			/// Loopback port the server listens on for the client.
			/// </summary>
			public int SinglePlayerPort;
		}
	}
}
