using System.Collections.Generic;
using System.IO;
using ModLoader;
using Newtonsoft.Json;

namespace Shared
{
	/// <summary>
	/// A world's worldconfig.json: its type and which mods, at which version, it was last run with.
	/// </summary>
	public class WorldConfigFile
	{
		public const string FileName = "worldconfig.json";

		/// <summary>
		/// Values of WorldType; 1 and 2 as SingleplayerMenu.EWorldType.
		/// </summary>
		public static class GlobalDataType
		{
			public const int Singleplayer = 1;
			public const int Coop = 2;
			public const int Mixed = 3;
		}

		public enum EGetEntryResult
		{
			Unknown,
			Error,
			Success,
			VersionChange,
			NewInstall,
			Missing,
		}

		public int WorldType = GlobalDataType.Singleplayer;
		/// <summary>
		/// The account that plays the world alone; 0 when none was set.
		/// </summary>
		public ulong SingleplayerSteamID;
		/// <summary>
		/// Difficulty set by a conversion; null keeps the world's own.
		/// </summary>
		public string Difficulty;
		/// <summary>
		/// Null when the file lists no mods at all; then no entry can be judged.
		/// </summary>
		public List<Entry> ModConfigEntries = new List<Entry>();
		[JsonIgnore]
		bool readFromDisk;

		/// <summary>
		/// Reads directory/worldconfig.json; null when there is none or it can't be read.
		/// </summary>
		public static WorldConfigFile Deserialize(string directory)
		{
			string path = Path.Combine(directory, FileName);
			if (!File.Exists(path))
			{
				return null;
			}
			try
			{
				var config = JsonConvert.DeserializeObject<WorldConfigFile>(File.ReadAllText(path));
				if (config == null)
				{
					return null;
				}
				config.readFromDisk = true;
				if (config.ModConfigEntries != null)
				{
					foreach (Entry entry in config.ModConfigEntries)
					{
						entry.EnabledNew = entry.Enabled;
					}
				}
				return config;
			}
			catch (JsonException e)
			{
				Welremex.Log.WriteException($"Failed reading {path}", e);
				return null;
			}
		}

		/// <summary>
		/// Matches an installed mod to its entry by name. With create, a mod without an entry gets a new one,
		/// switched on; without, entry stays null for it.
		/// </summary>
		public EGetEntryResult GetEntry(ModLoadingState.ModInfoFile file, ModInfoJSONContent.ModDescription mod, bool create, out Entry entry)
		{
			entry = null;
			if (file == null || mod == null || string.IsNullOrEmpty(mod.name))
			{
				return EGetEntryResult.Error;
			}
			if (ModConfigEntries == null)
			{
				return EGetEntryResult.Unknown;
			}
			entry = ModConfigEntries.Find(e => e.ModName == mod.name);
			if (entry != null)
			{
				return entry.ModVersionLastKnown == mod.version ? EGetEntryResult.Success : EGetEntryResult.VersionChange;
			}
			if (create)
			{
				entry = new Entry { ModName = mod.name, ModVersionLastKnown = mod.version, Enabled = false, EnabledNew = true };
				ModConfigEntries.Add(entry);
			}
			return EGetEntryResult.NewInstall;
		}

		/// <summary>
		/// Applies the pending choices (EnabledNew) and writes worldPath/worldconfig.json. With updateVersions the
		/// enabled entries take the installed version. A config that wasn't read from disk keeps the world type
		/// of a file already there (the server writes it for a new world).
		/// </summary>
		public void Serialize(ModLoadingState state, string worldPath, bool updateVersions)
		{
			if (ModConfigEntries != null)
			{
				foreach (Entry entry in ModConfigEntries)
				{
					entry.Enabled = entry.EnabledNew;
					if (updateVersions && entry.Enabled && state != null && state.TryGetModByName(entry.ModName, out var mod))
					{
						entry.ModVersionLastKnown = mod.version;
					}
				}
			}
			if (!readFromDisk && Deserialize(worldPath) is WorldConfigFile existing)
			{
				WorldType = existing.WorldType;
			}
			Directory.CreateDirectory(worldPath);
			File.WriteAllText(Path.Combine(worldPath, FileName), JsonConvert.SerializeObject(this, Formatting.Indented));
			readFromDisk = true;
		}

		public class Entry
		{
			public string ModName;
			public string ModVersionLastKnown;
			/// <summary>
			/// As last saved.
			/// </summary>
			public bool Enabled;
			/// <summary>
			/// As chosen in the menu; saved by Serialize.
			/// </summary>
			[JsonIgnore]
			public bool EnabledNew;
		}

		/// <summary>
		/// The content of a modInfo.json.
		/// </summary>
		public static class ModInfoJSONContent
		{
			public class ModDescription
			{
				public string name;
				public string version;
				public string description;
				public bool isoptional = true;
				/// <summary>
				/// Game versions the mod is made for; without any it is taken as incompatible.
				/// </summary>
				public string[] compatibleversions;
				public Dependency[] dependencies;
				/// <summary>
				/// Assemblies the client loads, relative to the modInfo.json folder.
				/// </summary>
				public string[] clientassemblies;

				public bool IsCompatible()
				{
					return compatibleversions != null && VersionTrackerClient.IsModLoadable(compatibleversions);
				}

				public class Dependency
				{
					public string name;
					public string minversion;
				}
			}
		}
	}
}
