/*
 * Tests the mod loader's wiring into the game and the settings code around it. Initialize is
 * expected to register the game's own callbacks into the static handlers. A handler sorts its
 * callbacks by priority and dependency, and keeps invoking them past one that throws.
 * GetModSettings compares each installed modInfo.json with a world's worldconfig.json. The hosting
 * panel falls back to defaults when no saved settings exist for its world.
 * GameManager.WorldContext and SavedVariables are static and shared, so each test that changes
 * them restores them afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ModLoader;
using Shared;
using Shared.Options;
using Assets.Scripts.UI.Elements;
using Welremex;
using Xunit;

public class ModLoaderTests
{
	[Fact]
	public void MainMenuLoadedReachesTheGamesStaticCallbackAndConsumer()
	{
		// Initialize scans the game's assembly (and mods' assemblies), not the tests', so the game's own callbacks
		// are observed: GameManager's [ModCallback] reinitializes the WorldContext, WorldContext's consumer
		// disables achievements.
		ModLoader.ModLoader.Initialize();
		// Cleared first, so the capacity of 10 and the disabled achievements can only come from
		// the callback.
		GameManager.WorldContext = default;
		try
		{
			Callbacks.OnMainMenuLoaded.Invoke();
			Assert.Equal(10, GameManager.WorldContext.Colonies.Capacity);
			Assert.True(GameManager.WorldContext.AreAchievementsDisabled);
		}
		finally
		{
			// Restored so later tests don't inherit the context this callback built.
			GameManager.WorldContext = default;
		}
	}

	[Fact]
	public void CallbacksRunByPriorityAfterWhatTheyDependOnAndPastOneThatThrows()
	{
		ModLoader.ModLoader.Initialize();
		// The names in the order the OnUpdate handler holds them after Initialize.
		var update = ModLoader.ModLoader.Handlers["OnUpdate"].Callbacks.Select(c => c.description.Name).ToList();
		// controlledmeshes.update (0) provides for controller.updatestatic (-350); the connection screen depends on
		// clientwrapper.receive; update_networkbody (100) runs last.
		Assert.Equal("process-unity-inputs", update[0]);
		Assert.True(update.IndexOf("controlledmeshes.update") < update.IndexOf("controller.updatestatic"));
		Assert.True(update.IndexOf("clientwrapper.receive") < update.FindIndex(n => n.StartsWith("Scenes.ConnectionScreen")));
		Assert.Equal("update_networkbody", update[^1]);

		var handler = new ModCallbackHandler("test");
		var ran = new List<string>();
		void Add(string name, float priority, string dependsOn = null, bool throws = false)
		{
			var description = new ModCallbackDescription(name, priority);
			if (dependsOn != null)
			{
				description.DependsOn.Add(dependsOn);
			}
			// Each callback records its name before it may throw, so a throwing callback still
			// shows up in the run order.
			handler.AddCallback(() => { ran.Add(name); if (throws) throw new InvalidOperationException(name); }, description);
		}
		Add("late", 10f);
		Add("needs-late", -5f, "late");
		Add("early", -10f, throws: true);
		Add("cycle-a", 0f, "cycle-b");
		Add("cycle-b", 0f, "cycle-a");
		// By ascending priority the order would be early (-10), needs-late (-5), the cycle pair
		// (0), late (10). The dependency pulls late ahead of needs-late, and the assertions expect
		// the cycle pair after those three.
		handler.Sort();
		// early throws, yet everything after it still runs.
		handler.Invoke();
		Assert.Equal(new[] { "early", "late", "needs-late" }, ran.Take(3));
		// A cycle is reported, and each of its members still runs once.
		Assert.Equal(new[] { "cycle-a", "cycle-b" }, ran.Skip(3).OrderBy(n => n));
	}

	[Fact]
	public void ModSettingsJudgeInstalledModsAgainstTheWorldConfig()
	{
		WelremexTests.InTempDirectory(dir =>
		{
			foreach (var (folder, name, version) in new[] { ("a", "Same", "1.0"), ("b", "Changed", "2.0"), ("c", "Fresh", "1.0") })
			{
				Directory.CreateDirectory("gamedata/mods/" + folder);
				// Three installed mods, none optional; Changed is installed at 2.0.
				File.WriteAllText($"gamedata/mods/{folder}/modInfo.json", $"{{\"name\": \"{name}\", \"version\": \"{version}\", \"isoptional\": false}}");
			}
			Directory.CreateDirectory("gamedata/savegames/w");
			// Same matches its version, Changed was last seen at 1.0, and Gone has no installed
			// mod.
			File.WriteAllText("gamedata/savegames/w/worldconfig.json",
				"{\"ModConfigEntries\": [{\"ModName\": \"Same\", \"ModVersionLastKnown\": \"1.0\", \"Enabled\": true}, {\"ModName\": \"Changed\", \"ModVersionLastKnown\": \"1.0\", \"Enabled\": true}, {\"ModName\": \"Gone\", \"Enabled\": true}]}");

			ModLoadingState state = ModLoader.ModLoader.GetModSettings("gamedata/savegames/w/", null).Result;
			var results = state.ModDescriptions.Select(m => state.WorldConfigFile.GetEntry(m.Item1, m.Item2, false, out _)).ToArray();
			// Expects the descriptions in folder order a, b, c.
			Assert.Equal(new[] { WorldConfigFile.EGetEntryResult.Success, WorldConfigFile.EGetEntryResult.VersionChange, WorldConfigFile.EGetEntryResult.NewInstall }, results);
			Assert.False(state.ModDescriptions[2].Item2.isoptional);
			// Still only the three written entries: lookups with false don't add Fresh.
			Assert.Equal(3, state.WorldConfigFile.ModConfigEntries.Count);
			// An enabled entry whose mod isn't installed: ManagementObject and SingleplayerMenu treat it as missing.
			Assert.False(state.TryGetModByName("Gone", out _));

			// A world without a config gives a new one, in which every installed mod is a new install.
			state = ModLoader.ModLoader.GetModSettings("gamedata/savegames/none/", null).Result;
			Assert.Equal(WorldConfigFile.EGetEntryResult.NewInstall, state.WorldConfigFile.GetEntry(state.ModDescriptions[0].Item1, state.ModDescriptions[0].Item2, false, out _));
		});
	}

	[Fact]
	public void HostPanelStartsFromTheHostingDefaultsOfAnEmptyJsonObject()
	{
		WelremexTests.InTempDirectory(dir =>
		{
			// Run inside the temp directory, so saved settings come from an empty location.
			SavedVariables.Reload();
			var go = new UnityEngine.GameObject("host");
			try
			{
				// The input fields must exist before Reload, which writes the defaults into them.
				var host = go.AddComponent<HostingSettingsBehaviour>();
				(host.serverName, host.serverPort, host.serverPassword) = (go.AddComponent<PipInputField>(), go.AddComponent<PipInputField>(), go.AddComponent<PipInputField>());
				// Another world's saved settings don't stand in the way of the defaults.
				SavedVariables.Get.SavedHostingSettings = new SavedVariables.SavedHostingCollection { Worlds = new() { ["other"] = new HostingSettingsData() } };
				host.Reload();
				// The port appears both as text and as a ushort, with an empty password and a
				// Steam listen server.
				Assert.Equal(("27016", (ushort)27016, "", EServerNetworkType.SteamListen), (host.serverPort.text, host.SettingsHost.ServerGamePort, host.SettingsHost.ServerPassword, host.SettingsHost.NetworkType));
				Assert.StartsWith("Co-op ", host.serverName.text);
			}
			finally
			{
				// DestroyImmediate removes the object now, before the directory and settings are
				// reset.
				UnityEngine.Object.DestroyImmediate(go);
			}
		});
		// Reloaded outside the temp directory, so later tests don't keep its empty settings.
		SavedVariables.Reload();
	}
}
