/*
 * Holds the client's version and decides which server versions it can connect to and which
 * mod-declared versions it can load. It also registers per-version updater actions with
 * VersionTracker and then passes the client version file and CurrentVersion to
 * VersionTracker.CheckVersion. Registration has to happen before that call. Some updaters queue a
 * changelog through static menu fields, which UnQueueChangelog resets.
 */
using System;
using System.IO;
using ColonySurvival.Client;
using ColonySurvival.Client.Scenes.MainMenu.Base;

public static class VersionTrackerClient
{
	public static VersionTracker.Version CurrentVersion = new VersionTracker.Version(0, 11, 0, 6);
	/// <summary>
	/// Built from the first three components only, so the current version gives
	/// "GameVersion=0.11.0".
	/// </summary>
	public static string SteamSearchVersion = "GameVersion=" + CurrentVersion[0] + "." + CurrentVersion[1] + "." + CurrentVersion[2];

	public static bool IsConnectable(VersionTracker.Version v)
	{
		return v.IsSubVersionOf(CurrentVersion) || v.IsNewerThan(CurrentVersion);
	}

	public static bool IsModLoadable(string[] versions)
	{
		// Returns true at the first entry that both parses and is loadable. Unparsable entries are
		// skipped, and an empty array yields false.
		for (var i = 0; i < versions.Length; i++)
		{
			if (VersionTracker.Version.TryParse(versions[i], out var v) && IsModLoadable(v))
			{
				return true;
			}
		}
		return false;
	}

	public static bool IsModLoadable(VersionTracker.Version v)
	{
		// Accepts the current version and each of the listed 0.10 and 0.9 lines.
		return v.IsSubVersionOf(CurrentVersion) || v.IsSubVersionOf(new VersionTracker.Version(0, 10, 3, -1))
		                                        || v.IsSubVersionOf(new VersionTracker.Version(0, 10, 2, -1))
		                                        || v.IsSubVersionOf(new VersionTracker.Version(0, 10, 1, -1))
		                                        || v.IsSubVersionOf(new VersionTracker.Version(0, 10, 0, -1))
		                                        || v.IsSubVersionOf(new VersionTracker.Version(0,  9,  2, -1))
		                                        || v.IsSubVersionOf(new VersionTracker.Version(0,  9,  1, -1))
		                                        || v.IsSubVersionOf(new VersionTracker.Version(0,  9,  0, -1));
	}

	public static void CheckVersion()
	{
		VersionTracker.RegisterUpdater(new VersionTracker.Version(0, 7, 0, 0), () =>
		{
			// Queuing the changelog makes the main menu open the Info submenu on this version's
			// log.
			QueueChangelog("0.7.0.0");

			// DeleteIfExists tolerates files that are already gone.
			DeleteIfExists("gamedata/savegames/client.json");
			DeleteIfExists("gamedata/savegames/donotshowquickstart");
		});

		VersionTracker.RegisterUpdater(new VersionTracker.Version(0, 7, 1, 0), () =>
		{
			DirectoryInfo dirCache = new DirectoryInfo("gamedata/cache");
			
			if (dirCache.Exists)
			{
				dirCache.Delete(true);
			}
		});

		VersionTracker.RegisterUpdater(new VersionTracker.Version(0, 9, 0, 0), () =>
		{
			QueueChangelog("0.9.0.0");
			
			DirectoryInfo dirCache = new DirectoryInfo("gamedata/cache");
			
			if (dirCache.Exists)
			{
				dirCache.Delete(true);
			}

			DeleteIfExists("gamedata/savegames/donotshowquickstart");
		});
		
		VersionTracker.RegisterUpdater(new VersionTracker.Version(0, 10, 0, 0), () =>
		{
			QueueChangelog("0.10.0.0");
		});

		// Every updater above must already be registered when this runs.
		VersionTracker.CheckVersion("gamedata/savegames/clientversion.json", CurrentVersion);
	}

	private static void DeleteIfExists(string path)
	{
		if (File.Exists(path))
		{
			File.Delete(path);
		}
	}

	private static void QueueChangelog(string version)
	{
		// These three static fields together steer the main menu to the changelog.
		// UnQueueChangelog sets them back.
		InfoMenuManager.QueuedOpen = 2;
		ChangelogMenuManager.QueuedLog = version;
		ManagementObject.QueuedSubMenu = SceneStateMainMenu.Info;
	}

	public static void UnQueueChangelog() {
		InfoMenuManager.QueuedOpen = -1;
		ChangelogMenuManager.QueuedLog = null;
		ManagementObject.QueuedSubMenu = SceneStateMainMenu.Base;
	}
}
