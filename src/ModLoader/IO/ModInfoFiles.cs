/*
 * Collects every mod description from modInfo.json files: first from the local mods folder,
 * recorded with workshop ID 0, then from each workshop folder in list order. A file that fails to
 * read or parse is logged and skipped, and the remaining files are still read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Welremex;
using static Shared.WorldConfigFile;

namespace ModLoader.IO
{
	/// <summary>
	/// Reads the modInfo.json files below gamedata/mods and the workshop folders. A file holds one description or
	/// an array of them.
	/// </summary>
	public static class ModInfoFiles
	{
		public const string ModsFolder = "gamedata/mods";

		public static List<(ModLoadingState.ModInfoFile, ModInfoJSONContent.ModDescription)> ReadAll(List<(ulong id, string path)> workshopFolders)
		{
			var result = new List<(ModLoadingState.ModInfoFile, ModInfoJSONContent.ModDescription)>();
			Read(ModsFolder, 0, result);
			if (workshopFolders != null)
			{
				foreach (var (id, path) in workshopFolders)
				{
					Read(path, id, result);
				}
			}
			return result;
		}

		static void Read(string folder, ulong workshopID, List<(ModLoadingState.ModInfoFile, ModInfoJSONContent.ModDescription)> result)
		{
			if (!Directory.Exists(folder))
			{
				return;
			}
			string[] files = Directory.GetFiles(folder, "modInfo.json", SearchOption.AllDirectories);
			// Ordinal sorting gives the same file order on every platform, since
			// Directory.GetFiles returns files in no guaranteed order.
			Array.Sort(files, StringComparer.Ordinal);
			foreach (string path in files)
			{
				try
				{
					string json = File.ReadAllText(path);
					// Only the first non-whitespace character decides the shape: '[' means an
					// array, and anything else means a single object.
					var descriptions = json.TrimStart().StartsWith("[")
						? JsonConvert.DeserializeObject<ModInfoJSONContent.ModDescription[]>(json)
						: new[] { JsonConvert.DeserializeObject<ModInfoJSONContent.ModDescription>(json) };
					var file = new ModLoadingState.ModInfoFile { Path = path, Folder = Path.GetDirectoryName(path), WorkshopID = workshopID };
					foreach (var description in descriptions)
					{
						// Null entries and descriptions without a name are dropped, and all the
						// kept ones from one file share the same ModInfoFile.
						if (description?.name != null)
						{
							result.Add((file, description));
						}
					}
				}
				catch (Exception e)
				{
					Log.WriteException($"Failed reading {path}", e);
				}
			}
		}
	}
}
