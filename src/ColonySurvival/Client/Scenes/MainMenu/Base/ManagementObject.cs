/*
 * Runs the main menu. It starts background loads of the server difficulty settings and of the last
 * launched world, and Update enables the Continue button once that check finishes. A static state
 * records which sub menu (multiplayer, settings, info or content manager) is open. LoadMainMenuSub
 * opens one only from the base state and ClearMainMenuSub closes the current one, while other code
 * may set QueuedSubMenu so that Update opens it on a later frame. Escape reaches the live instance
 * through the static OnEscape and Instance, which Start fills.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Welremex;
using Welremex.Helpers;
using Welremex.UI.Localization;
using Scenes.ConnectionScreen;
using Shared;
using Shared.Options;
using Shared.UI.Localization;
using Shared.WorldConverting;
using Steamworks;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace ColonySurvival.Client.Scenes.MainMenu.Base
{
	//typical class; contains methods dealing with the buttons in the main menu. These all call their relevant class.
	public class ManagementObject : MonoBehaviour
	{
		#region main menu buttons

		
		/// <summary>
		/// Shape of gamedata/settings/server.json, which Start loads on a worker task.
		/// </summary>
		public class ServerSettingsFile
		{
			[System.Serializable]
			public class DifficultyData
			{
				[System.Serializable]
				public struct Preset
				{
					public string Key;
					public string LocaleKey;

					public float DayCooldown;
					public float NightCooldown;
				}
				
				public string Default;
				public Preset[] Presets;

				/// <summary>
				/// Returns the index of the preset whose Key equals key; a key that matches none
				/// yields 0, the first preset. Presets must be non-null.
				/// </summary>
				public int GetIndex(string key)
				{
					for (int i = 0; i < Presets.Length; i++)
					{
						if (Presets[i].Key == key) return i;
					}

					return 0;
				}
			}
			public DifficultyData DifficultyOptions;
		}
		
		/// <summary>
		/// Which menu is open; Update applies the Continue check and queued sub menus only while
		/// this is Base.
		/// </summary>
		static SceneStateMainMenu currentState = SceneStateMainMenu.Unloaded;
		/// <summary>
		/// Sub menu requested for the next Update in the Base state; it is reset to Base once
		/// opened.
		/// </summary>
		public static SceneStateMainMenu QueuedSubMenu = SceneStateMainMenu.Base;
		private static ManagementObject Instance;

		public MultiplayerMenu MultiPlayerParent;
		public SingleplayerMenu SinglePlayerParent;
		public ContentManager ContentManager;
		public Button[] SteamOnlyButtons;
		public RawImage BackgroundImage;
		public GameObject MainMenuButtons;
		public Button ContinueButton;
		
		public Task<ServerSettingsFile> ServerSettingsLoader;
		public Task<ServerLaunchArguments> LastLaunchArgLoader; 
		public ServerLaunchArguments LastLaunchArgs;

		private Texture2D BackgroundTexture;

		/// <summary>
		/// vSync is forced to at least 1. When a server connection is queued, networking starts at
		/// once, and the background image and Steam-only button handling are skipped.
		/// </summary>
		void Start()
		{
			ServerSettingsLoader = Task.Run(() =>
			{
				return JSONHelper.Deserialize<ServerSettingsFile>("gamedata/settings/server.json");
			});
			
			ContinueButton.interactable = false;
			
			RecheckLastLaunchValidity();

			currentState = SceneStateMainMenu.Base;
			
			ModLoader.Callbacks.OnMainMenuLoaded.Invoke();
			
			QualitySettings.vSyncCount = Welremex.Math.Max(SavedVariables.Get.VSync, 1);
			
			GameManager.Instance.SetVersionToAPI();

			Instance = this; //fills the static variable for this instance.

			CursorWrapper.Unlock();

			if (GameManager.QueuedServerIP != null || GameManager.QueuedServerID != 0)
			{
				GameManager.StartNetworking(EConnectionType.Steam);
			}
			else
			{
				Welremex.Log.Write("Loading main menu background texture");
				//loads the background image of the main menu.
				if (File.Exists("gamedata/textures/main_bg.jpg"))
				{
					// A 1x1 texture that LoadImage resizes to the decoded image; OnDestroy
					// destroys it.
					BackgroundTexture = new Texture2D(1, 1, TextureFormat.RGB24, false, false);
					BackgroundTexture.LoadImage(File.ReadAllBytes("gamedata/textures/main_bg.jpg"));
					BackgroundTexture.name = "gamedata/textures/main_bg.jpg";
					BackgroundImage.texture = BackgroundTexture;
					BackgroundImage.color = Color.white;
				}

				Helper.ForceGarbageCollect();

				if (!SteamManager.IsSteam)
				{
					Welremex.Log.WriteWarning("Steam was not loaded");
					foreach (var button in SteamOnlyButtons)
					{
						button.interactable = false;
					}
				}
			}
		}

		/// <summary>
		/// Clears the previous result and revalidates on a worker task. The task returns null,
		/// which leaves Continue disabled, when the saved launch file cannot be read, when its
		/// world folder or worldconfig.json is missing, or when the world's mods do not match the
		/// installed ones.
		/// </summary>
		private void RecheckLastLaunchValidity()
		{
			LastLaunchArgs = null;
			LastLaunchArgLoader = Task.Run(() =>
			{
				if (JSONHelper.Deserialize<ServerLaunchArguments>("gamedata/savegames/last_launch_options.json",
					out var args))
				{
					string worldName = args.GetWorldName();

					if (worldName == null || !Directory.Exists("gamedata/savegames/" + worldName)) return null;
					if (!File.Exists("gamedata/savegames/" + worldName + "/worldconfig.json")) return null;
					
					// Blocks this worker thread until the mod settings are gathered.
					var modSettings = ModLoader.ModLoader.GetModSettings("gamedata/savegames/" + worldName + "/", SteamManager.GetWorkshopFolders()).Result;

					// Mods whose names start with "Colony Survival" are skipped here and in the
					// config check below.
					foreach (var tuple in modSettings.ModDescriptions
						.Where(tuple => !tuple.Item2.name.StartsWith("Colony Survival")))
					{
						var modFile = tuple.Item1;
						var mod = tuple.Item2;

						var result = modSettings.WorldConfigFile.GetEntry(modFile, mod, false, out _);
						switch (result)
						{
							case WorldConfigFile.EGetEntryResult.Unknown:
							case WorldConfigFile.EGetEntryResult.Error:
							case WorldConfigFile.EGetEntryResult.VersionChange:
								Log.Write($"Disabled continue button; mod {mod.name} gave result {result}");
								return null;
							// A newly installed mod blocks Continue unless it is optional; a
							// Missing result does not block it.
							case WorldConfigFile.EGetEntryResult.NewInstall:
								if (!mod.isoptional)
								{
									Log.Write($"Disabled continue button; mod {mod.name} gave result {result}");
									return null;
								}
								break;
							case WorldConfigFile.EGetEntryResult.Missing:
								break;
						}
					}

					if (modSettings.WorldConfigFile.ModConfigEntries != null)
					{
						// Any enabled mod entry in the world config that is not installed blocks
						// Continue.
						foreach (var entry in modSettings.WorldConfigFile.ModConfigEntries)
						{
							if (!entry.ModName.StartsWith("Colony Survival")
							    && entry.Enabled
								&& !modSettings.TryGetModByName(entry.ModName, out _))
							{
								Log.Write($"Disabled continue button; mod {entry.ModName} required but not found");
								return null;
							}
						}
					}
					return args;
				}
				return null;
			});
		}

		void Update()
		{
			// The result is taken only while no sub menu is open, so a check started by
			// ReactivateButtons is applied after returning to the base menu.
			if (currentState == SceneStateMainMenu.Base && LastLaunchArgLoader != null && LastLaunchArgLoader.IsCompleted)
			{
				LastLaunchArgs = LastLaunchArgLoader.Result;
				LastLaunchArgLoader = null;
				ContinueButton.interactable = LastLaunchArgs != null;
			}
			
			// Opens a sub menu requested by other code, then clears the request so it opens only
			// once.
			if (QueuedSubMenu != SceneStateMainMenu.Base
			    && currentState == SceneStateMainMenu.Base)
			{
				LoadMainMenuSub(QueuedSubMenu);
				MainMenuButtons.SetActive(false);
				QueuedSubMenu = SceneStateMainMenu.Base;
			}
		}

		private void OnDestroy()
		{
			Destroy(BackgroundTexture);
			ServerSettingsLoader?.Dispose();
			LastLaunchArgLoader?.Dispose();
		}

		public static SceneStateMainMenu GetState()
		{
			return currentState;
		}

		public void ClearMainMenuSubButtonCallback()
		{
			ClearMainMenuSub();
		}

		/// <summary>
		/// Returns true when the sub menu was closed or the state was not a sub menu. Returns false
		/// when closing was refused, for example because the content manager disallows escape or
		/// the info screen used the escape itself. Settings and Info are set back to Base from
		/// their unload callback.
		/// </summary>
		public bool ClearMainMenuSub()
		{
			switch (currentState)
			{
				case SceneStateMainMenu.Multiplayer:
					MultiPlayerParent.gameObject.SetActive(false);
					ReactivateButtons();
					currentState = SceneStateMainMenu.Base;
					return true;
				case SceneStateMainMenu.Settings:
					return GameSceneManager.TryUnloadSceneHelper(GameSceneManager.EScene.MainMenuSettings,
						op => { currentState = SceneStateMainMenu.Base; });
				case SceneStateMainMenu.Info:
					if (!InfoMenuManager.TryConsumeEscape())
					{
						if (GameSceneManager.TryUnloadSceneHelper(GameSceneManager.EScene.MainMenuInfo,
							op => { currentState = SceneStateMainMenu.Base; }))
						{
							return true;
						}
					}

					return false;
				case SceneStateMainMenu.ContentManager:
					if (ContentManager.AllowsEscape())
					{
						ContentManager.gameObject.SetActive(false);
						ReactivateButtons();
						currentState = SceneStateMainMenu.Base;
						return true;
					}

					return false;
				default:
					Log.WriteError("Can't clear main menu sub that isn't a sub: {0}", currentState);
					return true;
			}
		}

		public void LoadMainMenuSub(SceneStateMainMenu newState)
		{
			// Sub menus cannot be stacked; requests from any other state are logged and ignored.
			if (currentState != SceneStateMainMenu.Base)
			{
				Log.WriteError("Can't load sub menu {0} when in menu: {1}", newState, currentState);
				return;
			}
			
			switch (newState)
			{
				case SceneStateMainMenu.Multiplayer:
					currentState = newState;
					MultiPlayerParent.gameObject.SetActive(true);
					break;
				case SceneStateMainMenu.Settings:
					GameSceneManager.TryLoadSceneHelper(GameSceneManager.EScene.MainMenuSettings, op => { currentState = newState; });
					break;
				case SceneStateMainMenu.Info:
					GameSceneManager.TryLoadSceneHelper(GameSceneManager.EScene.MainMenuInfo, op => { currentState = newState; });
					break;
				case SceneStateMainMenu.ContentManager:
					currentState = newState;
					ContentManager.gameObject.SetActive(true);
					break;
				default:
					Log.WriteError("Can't load sub menu that isn't a sub menu: {0}", newState);
					return;
			}

			// Scene-backed sub-menus are set here too, before their scene load callback fires.
			currentState = newState;
		}

		#region callbacks

		//this is a method that's called if the escape key is pressed. It will take you back to your main menu from a previous state.
		public static void TryClearMainMenuSub()
		{
			// A sub menu that refuses to close stops here. Otherwise the singleplayer menu may
			// consume the escape; if it does not, the main buttons are shown again and the
			// Continue check restarts.
			if (currentState > SceneStateMainMenu.Base && Instance != null && !Instance.ClearMainMenuSub())
				return;
			
			if (Instance != null)
			{
				if (Instance.SinglePlayerParent.TryEscape())
					return;
				Instance.ReactivateButtons();
			}
		}

		public static void OnEscape()
		{
			TryClearMainMenuSub();
		}
		#endregion

		public void ReactivateButtons()
		{
			// Continue stays disabled until Update receives the new validation result.
			ContinueButton.interactable = false;
			RecheckLastLaunchValidity();
			MainMenuButtons.SetActive(true);
		}
		//This function called by the buttons on the main menu. It's called by mono event triggers, which helps avoid the editor reference problem by being able to bind methods from existing objects.
		//By that I mean you can have it bind to an object that's already in the scene instead of linking the object in the editor itself.
		public void LoadMenuSub(int sceneStateMainMenuEnum)
		{
			LoadMainMenuSub((SceneStateMainMenu)sceneStateMainMenuEnum);
			MainMenuButtons.SetActive(false);
		}

		public void Quit()
		{
			Welremex.Application.QueueKill();
		}
		#endregion
	}
}
