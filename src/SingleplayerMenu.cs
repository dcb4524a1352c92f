/*
 * Runs the singleplayer and co-op world menu. It switches between sub-panels, checks new-world
 * settings, queues load, new, workshop and host options on GameManager, and starts networking.
 * SetSubMenuIndex picks the panel and clears the queued options unless it is moving to the host
 * panel. While the new-world panel is open, Update calls TestConditionsOK every frame, and that
 * call rewrites the queued options and the warning text. The Complete methods then either start
 * singleplayer directly or open the host panel, where CompleteHostSettings saves settings for the
 * world and starts a Steam listen server. SpawnModSettings builds a ModMenuManager whose items are
 * linked by dependency so that disabling one mod cascades to the mods that need it.
 */
using Welremex;
using Shared.Options;
using UnityEngine;
using UnityEngine.UI;
using Scenes.ConnectionScreen;
using ColonySurvival.Client.Scenes.MainMenu.Base;
using Steamworks;
using System.Collections.Generic;
using System;
using Welremex.Helpers;
using Shared;
using System.Text;
using System.Linq;
using ModLoader;
using Newtonsoft.Json;
using static Shared.WorldConfigFile;
using Welremex.UI.Localization;
using TMPro;

public class SingleplayerMenu : MonoBehaviour
{
	public GameObject mainButtons;
	public GameObject newWorldMenu;
	public GameObject newWorldExistsWarning;
	public LoadingMenu loadWorldMenu;
	public GameObject hostSettingsParent;
	public GameObject confirmDelete;
	public Button newWorldSingleplayer;
	public Button newWorldCoop;

	public WorkshopSettingsBehaviour settingsWorkshop;
	public GenerateWorldSettingsBehaviour settingsGenerate;
	public HostingSettingsBehaviour hostSettingsMenu;

	public GameObject ModTextPrefab;
	public GameObject ModTogglePrefab;

	/// <summary>
	/// Filled through ref by a settings GetOptions call in TestConditionsOK, and invoked then
	/// cleared just before networking starts, so each value it is given runs at most once.
	/// </summary>
	private Action OnCompleteWorldAction;

	/// <summary>
	/// Chooses whether finishing a world goes straight to singleplayer networking or to the host
	/// panel, and sets the WorldType written into queued new-world options.
	/// </summary>
	public EWorldType Type;
	public enum EWorldType
	{
		/// <summary>
		/// These numbers are what SetType(int) casts from, and they match the WorldType values
		/// written elsewhere (1 and 2).
		/// </summary>
		Singleplayer = 1,
		Multiplayer = 2
	}

	/// <summary>
	/// The SetSubMenuIndex values of the sub-menus.
	/// </summary>
	public enum ESubMenuType
	{
		LoadWorld = 1,
		Delete = 3
	}

	/// <summary>
	/// Stays null until SpawnModSettings runs with a non-null state; SetModsAll, SetModsNone and
	/// GetModChangeItems read it directly.
	/// </summary>
	ModMenuManager ModListMenu;

	public ColonySurvival.Client.Scenes.MainMenu.Base.ManagementObject MainMenuSceneManager;

	

	void OnEnable()
	{
		// Each time the menu is enabled it returns to the main buttons and clears every queued
		// option.
		SetSubMenuIndex(-1);

		if (SteamManager.IsSteam)
		{
			bool cloudAccount = SteamRemoteStorage.IsCloudEnabledForAccount();
			bool cloudApp = SteamRemoteStorage.IsCloudEnabledForApp();
			Log.Write($"Cloud sync: account = {cloudAccount}, app = {cloudApp}");
			if (cloudAccount && cloudApp)
			{
				// The quota is read only when cloud sync is on for both the account and the app;
				// integer division turns bytes into KiB, so 1,048,576 bytes is logged as 1024.
				SteamRemoteStorage.GetQuota(out ulong total, out ulong remaining);
				Log.Write($"Cloud sync quota: {remaining / 1024UL} KiB out of {total / 1024UL} KiB left");
			}
		}
	}

	void Update()
	{
		// TestConditionsOK has side effects, so calling it every frame keeps the queued options
		// and the warning in step with whatever the player types.
		if (newWorldMenu.activeInHierarchy)
		{
			bool ok = true;
			if (settingsWorkshop.gameObject.activeInHierarchy)
			{
				// A null description counts as "" and so is not treated as having no subscribed
				// items.
				if ((settingsWorkshop.WorldDescription?.name ?? "") == "None")
				{
					newWorldExistsWarning.SetActive(true);
					newWorldExistsWarning.GetComponent<LocalizedText>().SetPhrase("singleplayermenu.nosubscribeditems");
					ok = false;
				}
			}

			if (ok)
			{
				ok = TestConditionsOK();
			}

			newWorldSingleplayer.interactable = ok;
			// Co-op also needs Steam, because it hosts through a Steam listen connection.
			newWorldCoop.interactable = ok && SteamManager.IsSteam;
		}
	}

	public void ContinueWorld()
	{
		var launchArgs = MainMenuSceneManager.LastLaunchArgs;

		// With no last launch arguments or no world name, ContinueWorld quietly does nothing.
		if (launchArgs == null)
			return;
		var worldName = launchArgs.GetWorldName();

		if (worldName is null)
			return;

		GameManager.QueuedLoadOptions = new LoadWorldOptions { WorldName = worldName };
		// A last session that was a Steam listen server is resumed with its saved server settings
		// and password; anything else resumes as singleplayer.
		if (launchArgs.ServerSettings.NetworkType == EServerNetworkType.SteamListen)
		{
			GameManager.QueuedHostOptions = launchArgs.ServerSettings;
			GameManager.QueuedPassword = GameManager.QueuedHostOptions.ServerPassword;
			GameManager.StartNetworking(EConnectionType.SteamListen);
		}
		else
		{
			GameManager.QueuedHostOptions = GetSingleplayerHostingSettings();
			GameManager.StartNetworking(EConnectionType.Singleplayer);
		}
	}

	public void SetModsAll()
	{
		// Only toggles that are interactable are switched on. Setting isOn fires the
		// onValueChanged listener added in UpdateObjectsToState, which updates EnabledNew and
		// refreshes followers.
		ModListMenu.Items.ForEach(item =>
		{
			Toggle itemToggle = item.Obj.GetComponentInChildren<Toggle>();
			if (!itemToggle.isOn)
			{
				if (itemToggle.interactable)
				{
					itemToggle.isOn = true;
				}
			}
		});
	}

	public void SetModsNone()
	{
		ModListMenu.Items.ForEach(item =>
		{
			Toggle itemToggle = item.Obj.GetComponentInChildren<Toggle>();
			if (itemToggle.isOn)
			{
				if (itemToggle.interactable)
				{
					itemToggle.isOn = false;
				}
			}
		});
	}

	public List<ModMenuManager.Item> GetModChangeItems()
	{
		return ModListMenu.Items;
	}

	/// <summary>
	/// The panel is chosen by whether the workshop settings object is active, otherwise the
	/// generate settings are used. On failure the warning shows a phrase and false is returned
	/// without queuing anything; on success the options are queued and the warning is hidden.
	/// </summary>
	public bool TestConditionsOK()
	{
		if (settingsWorkshop.gameObject.activeInHierarchy)
		{
			// The name is checked before CanMake, so an invalid name always reports the
			// missing-name phrase.
			if (!IOHelper.IsUserDirectoryOkay(settingsWorkshop.WorldName))
			{
				newWorldExistsWarning.SetActive(true);
				newWorldExistsWarning.GetComponent<LocalizedText>().SetPhrase("singleplayermenu.missingname");
				return false;
			}
			WorkshopSettingsBehaviour.EMakeResult result = settingsWorkshop.CanMake();
			if (result != WorkshopSettingsBehaviour.EMakeResult.Success)
			{
				string phrase;
				switch (result)
				{
					case WorkshopSettingsBehaviour.EMakeResult.AlreadyExists:
						phrase = "singleplayermenu.alreadyexists";
						break;
					case WorkshopSettingsBehaviour.EMakeResult.MissingWorldName:
						phrase = "singleplayermenu.missingname";
						break;
					case WorkshopSettingsBehaviour.EMakeResult.NotCompatible:
						phrase = "singleplayermenu.outdated";
						break;
					default:
						phrase = "unexpected error";
						break;
				}
				newWorldExistsWarning.SetActive(true);
				newWorldExistsWarning.GetComponent<LocalizedText>().SetPhrase(phrase);
				return false;
			}
			// GetOptions may also store a completion action in OnCompleteWorldAction.
			GameManager.QueuedWorkshopOptions = settingsWorkshop.GetOptions(ref this.OnCompleteWorldAction);
		}
		else
		{
			if (IOHelper.IsUserDirectoryOkay(settingsGenerate.WorldName) == false)
			{
				newWorldExistsWarning.SetActive(true);
				newWorldExistsWarning.GetComponent<LocalizedText>().SetPhrase("singleplayermenu.missingname");
				return false;
			}
			if (settingsGenerate.CanMake() == false)
			{
				newWorldExistsWarning.SetActive(true);
				newWorldExistsWarning.GetComponent<LocalizedText>().SetPhrase("singleplayermenu.alreadyexists");
				return false;
			}
			GameManager.QueuedNewOptions = settingsGenerate.GetOptions(ref this.OnCompleteWorldAction);
			// Singleplayer maps to 1, Multiplayer to 2, and any other value to 0. SetType throws
			// in that last case instead.
			GameManager.QueuedNewOptions.WorldType = this.Type switch
			{
				EWorldType.Singleplayer => 1,
				EWorldType.Multiplayer => 2,
				_ => 0
			};
		}

		newWorldExistsWarning.SetActive(false);
		return true;
	}

	/// <summary>
	/// Runs TestConditionsOK again so the queued options match the current inputs before anything
	/// starts.
	/// </summary>
	public void CompleteWorldSettings()
	{
		if (!TestConditionsOK())
		{
			return;
		}
		if (Type == EWorldType.Multiplayer)
		{
			hostSettingsMenu.Reload();
			// Index 2 is the one panel change that keeps the queued options, so the new or
			// workshop options survive until CompleteHostSettings.
			SetSubMenuIndex(2);
		}
		else
		{
			// The completion action runs before networking starts.
			OnCompleteWorldAction?.Invoke();
			OnCompleteWorldAction = null;
			GameManager.QueuedHostOptions = GetSingleplayerHostingSettings();
			GameManager.StartNetworking(EConnectionType.Singleplayer);
		}
	}

	/// <summary>
	/// On first use this creates the saved hosting collection and a singleplayer entry deserialized
	/// from "{}", sets its network type and saves; later calls return that stored object.
	/// </summary>
	private static HostingSettingsData GetSingleplayerHostingSettings()
	{
		var savedVariables = SavedVariables.Get;
		SavedVariables.SavedHostingCollection hostingSettings = savedVariables.SavedHostingSettings ?? (savedVariables.SavedHostingSettings = new SavedVariables.SavedHostingCollection());
		if (hostingSettings.Singleplayer == null)
		{
			hostingSettings.Singleplayer = JSONHelper.DeserializeFromString<HostingSettingsData>("{}");
			hostingSettings.Singleplayer.NetworkType = EServerNetworkType.Singleplayer;
			savedVariables.Serialize();
		}
		return hostingSettings.Singleplayer;
	}

	public void CompleteLoadSettings(LoadingMenu.ELoadWorldState worldState, string worldPath)
	{
		// Strips the save folder prefix so WorldName is relative, for example
		// "gamedata/savegames/MyWorld" becomes "MyWorld".
		if (worldPath.StartsWith("gamedata/savegames/"))
		{
			worldPath = worldPath.Replace("gamedata/savegames/", "");
		}

		GameManager.QueuedLoadOptions = new LoadWorldOptions { WorldName = worldPath };
		if (Type == EWorldType.Multiplayer)
		{
			hostSettingsMenu.Reload();
			// Turns the host panel on directly instead of calling SetSubMenuIndex, so the load
			// options just queued are not cleared.
			hostSettingsParent.SetActive(true);
		}
		else
		{
			OnCompleteWorldAction?.Invoke();
			OnCompleteWorldAction = null;
			// The converter runs and the mod state is saved before networking starts for the
			// loaded world.
			LoadingMenu.RunConverter(Type, worldState, worldPath);
			loadWorldMenu.SerializeModState();
			GameManager.QueuedHostOptions = GetSingleplayerHostingSettings();
			GameManager.StartNetworking(EConnectionType.Singleplayer);
		}
	}

	public void CompleteHostSettings()
	{
		// The world name comes from the first non-null of the load, new and workshop options. Host
		// settings are stored under that name, replacing any earlier entry for the same world.
		if((GameManager.QueuedLoadOptions?.WorldName ?? GameManager.QueuedNewOptions?.WorldName ?? GameManager.QueuedWorkshopOptions?.WorldName) is string worldName)
		{
			var savedVariables = SavedVariables.Get;
			var hostingSettings = savedVariables.SavedHostingSettings ?? (savedVariables.SavedHostingSettings = new SavedVariables.SavedHostingCollection());
			(hostingSettings.Worlds ?? (hostingSettings.Worlds = new Dictionary<string, HostingSettingsData>()))[worldName] = hostSettingsMenu.SettingsHost;
			savedVariables.Serialize();

			OnCompleteWorldAction?.Invoke();
			OnCompleteWorldAction = null;
			// Only loaded worlds go through the converter and have their mod state saved.
			if (GameManager.QueuedLoadOptions != null)
			{
				LoadingMenu.RunConverter(Type, loadWorldMenu.SelectedWorldState, worldName);
				loadWorldMenu.SerializeModState();
			}
			GameManager.QueuedHostOptions = hostSettingsMenu.SettingsHost;
			// The server password queued for the connection is copied from the chosen host
			// settings.
			GameManager.QueuedPassword = GameManager.QueuedHostOptions.ServerPassword;
			GameManager.StartNetworking(EConnectionType.SteamListen);
		}
		else
		{
			Log.WriteWarning("Worldname not set yet!");
		}
	}

	/// <summary>
	/// Goes back to the panel the queued options came from: new world to 0, loaded world to 1,
	/// otherwise the main buttons. Both 0 and 1 clear the queue.
	/// </summary>
	public void OnBackHostSettings()
	{
		if (GameManager.QueuedNewOptions != null)
		{
			SetSubMenuIndex(0);
		}
		else if (GameManager.QueuedLoadOptions != null)
		{
			SetSubMenuIndex(1);
		}
		else
		{
			SetSubMenuIndex(-1);
		}
	}

	/// <summary>
	/// Returns true when an open sub-panel handled the escape and false when nothing was open. The
	/// host panel is checked first, then the delete confirmation (which goes back to the load
	/// list), then the new and load panels (which go back to the main buttons).
	/// </summary>
	public bool TryEscape()
	{
		if (hostSettingsParent.activeSelf)
		{
			if (GameManager.QueuedNewOptions != null)
			{
				SetSubMenuIndex(0);
				return true;
			}
			else if (GameManager.QueuedLoadOptions != null)
			{
				SetSubMenuIndex(1);
				return true;
			}
		}
		if (confirmDelete.activeSelf)
		{
			SetSubMenuIndex(1);
			return true;
		}
		if (newWorldMenu.activeSelf || loadWorldMenu.gameObject.activeSelf)
		{
			SetSubMenuIndex(-1);
			return true;
		}
		return false;
	}

	/// <summary>
	/// Indices are -1 main buttons, 0 new world, 1 load, 2 host settings, 3 delete confirmation.
	/// Every index except 2 clears all four queued options.
	/// </summary>
	public void SetSubMenuIndex(int index)
	{
		if (index == 2)
		{
			hostSettingsMenu.Reload();
		}
		else
		{
			GameManager.QueuedLoadOptions = null;
			GameManager.QueuedNewOptions = null;
			GameManager.QueuedHostOptions = null;
			GameManager.QueuedWorkshopOptions = null;
		}

		if (index == -1)
		{
			MainMenuSceneManager.ReactivateButtons();
		}
		else
		{
			mainButtons.SetActive(false);
		}
		newWorldMenu.SetActive(index == 0);
		// The warning is hidden on every switch; while the new-world panel is open, Update shows
		// it again when needed.
		newWorldExistsWarning.SetActive(false);
		loadWorldMenu.SetActive(index == 1);
		hostSettingsParent.SetActive(index == 2);
		confirmDelete.SetActive(index == 3);
	}

	public void SetType(EWorldType type)
	{
		// Type is set before the check, so an undefined value such as 3 is kept when no new-world
		// options are queued and throws ArgumentOutOfRangeException when they are.
		this.Type = type;
		if (GameManager.QueuedNewOptions != null)
		{
			GameManager.QueuedNewOptions.WorldType = this.Type switch
			{
				EWorldType.Singleplayer => 1,
				EWorldType.Multiplayer => 2,
				_ => throw new ArgumentOutOfRangeException(nameof(type))
			};
		}
	}

	/// <summary>
	/// Takes an int for UI events; 1 and 2 are the defined world types.
	/// </summary>
	public void SetType(int type)
	{
		SetType((EWorldType)type);
	}

	public void ClearModSettings(RectTransform ContentParent)
	{
		// Walks the children from last to first and destroys only the active ones, so inactive
		// children stay in place.
		for (int i = ContentParent.childCount; i >= 1; i--)
		{
			Transform child = ContentParent.GetChild(i - 1);
			if (child.gameObject.activeSelf)
			{
				Destroy(child.gameObject);
			}
		}
	}

	public void SpawnModSettings(RectTransform ContentParent, ModLoadingState state, bool isNewWorld)
	{
		// A null state leaves the current mod list untouched.
		if (state == null)
		{
			return;
		}
		ModListMenu = new ModMenuManager(state, ModTextPrefab, isNewWorld, ContentParent);

		//instantiate unused ones from config
		if (!isNewWorld && state.WorldConfigFile.ModConfigEntries != null)
		{
			// For an existing world, mods the world config has enabled but which are not installed
			// (names starting with "Colony Survival" excluded) are added as Missing rows with
			// EnabledNew set to false, so they show as removed.
			foreach (Entry configEntry in state.WorldConfigFile.ModConfigEntries.Where(entry => !entry.ModName.StartsWith("Colony Survival") && entry.Enabled && !state.TryGetModByName(entry.ModName, out _)))
			{
				configEntry.EnabledNew = false;
				ModListMenu.Items.Add(new ModMenuManager.Item(ModListMenu, Instantiate(ModTogglePrefab), configEntry, EGetEntryResult.Missing));
			}
		}

		// Installed mods, again without "Colony Survival" entries, get a row only when the world
		// config returns an entry for them.
		foreach ((ModLoadingState.ModInfoFile modInfoFile, ModInfoJSONContent.ModDescription modDescription) in state.ModDescriptions.Where(tuple => !tuple.Item2.name.StartsWith("Colony Survival")))
		{
			EGetEntryResult result = state.WorldConfigFile.GetEntry(modInfoFile, modDescription, true, out Entry entry);
			if (entry != null)
			{
				ModListMenu.Items.Add(new ModMenuManager.Item(ModListMenu, Instantiate(ModTogglePrefab), modDescription, entry, result));
			}
		}
		// Dependencies are linked only after every row exists, so a dependency is found wherever
		// it sits in the list; each row is then drawn with nested set to false.
		ModListMenu.ResolveDependencies();

		foreach (ModMenuManager.Item item in ModListMenu.Items)
		{
			item.UpdateObjectsToState(false);
		}
	}


	/// <summary>
	/// Holds the mod rows and their shared view state. ActiveDetailedItem is the row whose
	/// description text object sits as its next sibling under the content parent.
	/// </summary>
	public class ModMenuManager
	{
		public ModLoadingState ModState { get; }
		public GameObject TextPrefab { get; }
		public bool IsNewWorld { get; }
		public RectTransform ContentParent { get; }
		public List<Item> Items { get; } = new List<Item>();

		public Item ActiveDetailedItem;

		public ModMenuManager(ModLoadingState state, GameObject textPrefab, bool isNewWorld, RectTransform contentParent)
		{
			ModState = state;
			TextPrefab = textPrefab;
			IsNewWorld = isNewWorld;
			ContentParent = contentParent;
		}

		/// <summary>
		/// Links only rows that have a mod description (Success, VersionChange, NewInstall). A null
		/// is added for each dependency that has no row, so Dependencies stays index-aligned with
		/// Mod.dependencies, which GetDependenciesOkay and GetDescriptionText rely on.
		/// </summary>
		public void ResolveDependencies()
		{
			foreach (Item item in Items)
			{
				switch (item.EntryType)
				{
					case EGetEntryResult.Success:
					case EGetEntryResult.VersionChange:
					case EGetEntryResult.NewInstall:
						if (item.Mod.dependencies != null)
						{
							foreach (ModInfoJSONContent.ModDescription.Dependency dependency in item.Mod.dependencies)
							{
								if (TryFindDependency(dependency, out Item dependencyItem))
								{
									item.Dependencies.Add(dependencyItem);
									dependencyItem.Followers.Add(item);
								}
								else
								{
									item.Dependencies.Add(null); //Since there's no entry for it.
								}
							}
						}
						break;
					case EGetEntryResult.Unknown:
					case EGetEntryResult.Error:
					case EGetEntryResult.Missing:
						break;
					default:
						Log.WriteWarning($"Unexpected mod entry result: {item.EntryType}");
						break;
				}
			}
		}

		/// <summary>
		/// Matches on name only and returns the first hit; versions are checked later. Missing rows
		/// have no Mod and are skipped.
		/// </summary>
		public bool TryFindDependency(ModInfoJSONContent.ModDescription.Dependency dependency, out Item foundItem)
		{
			foreach (Item item in Items)
			{
				if (item.Mod != null && item.Mod.name == dependency.name)
				{
					foundItem = item;
					return true;
				}
			}
			foundItem = null;
			return false;
		}

		/// <summary>
		/// One mod row. Followers are the rows that depend on this one; Dependencies are the rows
		/// it needs, in the order it declares them.
		/// </summary>
		public class Item
		{
			public ModMenuManager Menu { get; }
			public GameObject Obj { get; }
			public ModInfoJSONContent.ModDescription Mod { get; }
			public Entry Entry { get; }
			public EGetEntryResult EntryType { get; }
			public bool IsCompatibleVersion;
			public List<Item> Followers { get; } = new List<Item>();
			public List<Item> Dependencies { get; } = new List<Item>();

			public Item(ModMenuManager menu, GameObject obj, ModInfoJSONContent.ModDescription mod, Entry entry, EGetEntryResult entryType)
			{
				Menu = menu;
				Obj = obj;
				Mod = mod;
				Entry = entry;
				EntryType = entryType;
				IsCompatibleVersion = mod.IsCompatible();
			}

			public Item(ModMenuManager menu, GameObject obj, Entry entry, EGetEntryResult entryType)
			{
				Menu = menu;
				Obj = obj;
				Entry = entry;
				EntryType = entryType;
				// A Missing row has no mod description, so it counts as incompatible and its
				// toggle can never be used.
				IsCompatibleVersion = false;
			}

			/// <summary>
			/// Forces EnabledNew off when an enabled mod's dependencies fail, when there is no mod,
			/// or when it is incompatible, then refreshes its followers so the change cascades. For
			/// example, if A depends on B and B is turned off, A's check fails and A is turned off
			/// too.
			/// </summary>
			public void UpdateObjectsToState(bool nested)
			{
				bool dependenciesOkay = GetDependenciesOkay();
				if ((Entry.EnabledNew && !dependenciesOkay) || Mod == null || !IsCompatibleVersion)
				{
					Entry.EnabledNew = false;
					foreach (Item follower in Followers)
					{
						follower.UpdateObjectsToState(true);
					}
				}
				Obj.GetComponent<TextMeshProUGUI>().SetText(GetItemText(Menu.IsNewWorld));

				Toggle toggle = Obj.GetComponentInChildren<Toggle>(true);
				// Required (non-optional), missing or outdated mods, and mods with unmet
				// dependencies, show a locked toggle.
				toggle.interactable = dependenciesOkay && Mod != null && Mod.isoptional && IsCompatibleVersion;
				toggle.isOn = Entry.EnabledNew;
				// Old listeners are removed before new ones are added, so repeated refreshes do
				// not stack handlers.
				toggle.onValueChanged.RemoveAllListeners();
				if (toggle.interactable)
				{
					toggle.onValueChanged.AddListener(delegate (bool newval)
					{
						// Callbacks that carry the current value are ignored, so only a real
						// change updates the row, its followers and any open description.
						if (Entry.EnabledNew != newval)
						{
							Entry.EnabledNew = newval;
							Obj.GetComponent<TextMeshProUGUI>().SetText(GetItemText(Menu.IsNewWorld));

							foreach (Item follower in Followers)
							{
								follower.UpdateObjectsToState(true);
							}
							if (Menu.ActiveDetailedItem == this)
							{
								Menu.ActiveDetailedItem.Obj.transform.parent.GetChild(Menu.ActiveDetailedItem.Obj.transform.GetSiblingIndex() + 1).gameObject.GetComponent<TextMeshProUGUI>().SetText(GetDescriptionText(Menu.IsNewWorld));
							}
						}
					});
				}

				Button showButton = Obj.GetComponentInChildren<Button>(true);
				showButton.onClick.RemoveAllListeners();
				// Clicking first removes whichever description is open. Clicking the same row
				// again only closes it; clicking another row inserts a text object right after
				// that row and marks it active.
				showButton.onClick.AddListener(delegate ()
				{
					if (Menu.ActiveDetailedItem != null)
					{
						GameObject.Destroy(Menu.ActiveDetailedItem.Obj.transform.parent.GetChild(Menu.ActiveDetailedItem.Obj.transform.GetSiblingIndex() + 1).gameObject);
					}

					if (Menu.ActiveDetailedItem == this)
					{
						Menu.ActiveDetailedItem = null;
					}
					else
					{
						GameObject textObject = UnityEngine.Object.Instantiate(Menu.TextPrefab);
						textObject.GetComponent<TextMeshProUGUI>().SetText(GetDescriptionText(Menu.IsNewWorld));
						textObject.transform.SetParent(Obj.transform.parent);
						textObject.transform.SetSiblingIndex(Obj.transform.GetSiblingIndex() + 1);
						textObject.transform.localScale = Vector3.one;
						textObject.SetActive(true);
						Menu.ActiveDetailedItem = this;
					}

				});

				//GO AFTER OTHER DEPENDENCIES HAVE BEEN CHECKED
				Obj.transform.SetParent(Menu.ContentParent);
				Obj.transform.localScale = Vector3.one;
				Obj.SetActive(true);

				// Nested refreshes pass the refresh on to followers. Top-level calls from
				// SpawnModSettings pass false because every row is visited anyway.
				if (nested)
				{
					foreach (Item follower in Followers)
					{
						follower.UpdateObjectsToState(true);
					}
				}

				if (Menu.ActiveDetailedItem == this)
				{
					Menu.ActiveDetailedItem.Obj.transform.parent.GetChild(Menu.ActiveDetailedItem.Obj.transform.GetSiblingIndex() + 1).gameObject.GetComponent<TextMeshProUGUI>().SetText(GetDescriptionText(Menu.IsNewWorld));
				}
			}

			/// <summary>
			/// Each declared dependency must have a row and be enabled, both version strings must
			/// parse, and the installed version must not be older than minversion; any failure
			/// returns false.
			/// </summary>
			private bool GetDependenciesOkay()
			{
				if (Mod != null && Mod.dependencies != null && Mod.dependencies.Length != 0)
				{
					for (int i = 0; i < Mod.dependencies.Length; i++)
					{
						if (Dependencies[i] == null)
						{
							return false;
						}
						if (!Dependencies[i].Entry.EnabledNew)
						{
							return false;
						}
						if (!VersionTracker.Version.TryParse(Mod.dependencies[i].minversion, out VersionTracker.Version requiredMinVersion))
						{
							return false;
						}
						if (!VersionTracker.Version.TryParse(Dependencies[i].Mod.version, out VersionTracker.Version dependencyVersion))
						{
							return false;
						}
						if (requiredMinVersion.IsNewerThan(dependencyVersion))
						{
							return false;
						}
					}
				}
				return true;
			}

			/// <summary>
			/// Appends at most one localized line and reports whether it did. Enabled to disabled
			/// reports removal, enabled with VersionChange reports an update, and disabled to
			/// enabled reports an addition.
			/// </summary>
			public bool GetModsChangedString(StringBuilder builder)
			{
				if (Entry.Enabled)
				{
					if (!Entry.EnabledNew)
					{
						builder.AppendLine(Locale.GetTranslationFormat("singleplayermenu.modschanged.disabled", Entry.ModName));
						return true;
					}
					if (EntryType == EGetEntryResult.VersionChange)
					{
						builder.AppendLine(Locale.GetTranslationFormat("singleplayermenu.modschanged.updated", Entry.ModName, Entry.ModVersionLastKnown, Mod.version));
						return true;
					}
				}
				else if (Entry.EnabledNew)
				{
					builder.AppendLine(Locale.GetTranslationFormat("singleplayermenu.modschanged.added", Entry.ModName));
					return true;
				}
				return false;
			}

			/// <summary>
			/// True only when nothing changes: a mod that was enabled must stay enabled with a
			/// Success result, and a mod that was disabled must stay disabled. An enabled mod with
			/// VersionChange returns false.
			/// </summary>
			public bool AllowsContinue()
			{
				if (Entry.Enabled)
				{
					return Entry.EnabledNew && EntryType == EGetEntryResult.Success;
				}
				else
				{
					return !Entry.EnabledNew;
				}
			}

			/// <summary>
			/// For a new world the row shows the version and name, with a tag if outdated. For an
			/// existing world it marks a version change as "old-&gt;new" in yellow, a removal with
			/// a red "[-]" and the last known version, and an addition with a green "[+]". Missing
			/// rows fall back to the last known version.
			/// </summary>
			public StringBuilder GetItemText(bool isNewWorld)
			{
				StringBuilder builder = new StringBuilder();
				if (isNewWorld)
				{
					if (IsCompatibleVersion)
					{
						return builder.Append(Mod.version + " " + Entry.ModName);
					}
					else
					{
						return builder.Append(Mod.version + " " + Entry.ModName + " <color=yellow>" + Locale.GetTranslation("singleplayermenu.modoutdated") + "</color>");
					}
				}
				else
				{
					if (Entry.Enabled)
					{
						if (Entry.EnabledNew)
						{
							if (EntryType == EGetEntryResult.VersionChange)
							{
								return builder.Append("<color=yellow>" + Entry.ModVersionLastKnown + "->" + Mod.version + "</color> " + Entry.ModName);
							}
							else
							{
								return builder.Append(Mod.version + " " + Entry.ModName);
							}
						}
						else
						{
							if (IsCompatibleVersion)
							{
								return builder.Append("<color=#ff2323>[-]</color>" + Entry.ModVersionLastKnown + " " + Entry.ModName);
							}
							else
							{
								return builder.Append("<color=#ff2323>[-]</color>" + Entry.ModVersionLastKnown + " " + Entry.ModName + " <color=yellow>" + Locale.GetTranslation("singleplayermenu.modoutdated") + "</color>");
							}
						}
					}
					else
					{
						if (Entry.EnabledNew)
						{
							return builder.Append("<color=green>[+]</color>" + Mod.version + " " + Entry.ModName);
						}
						else
						{
							if (IsCompatibleVersion)
							{
								return builder.Append((Mod?.version ?? Entry.ModVersionLastKnown) + " " + Entry.ModName);
							}
							else
							{
								return builder.Append((Mod?.version ?? Entry.ModVersionLastKnown) + " " + Entry.ModName + " <color=yellow>" + Locale.GetTranslation("singleplayermenu.modoutdated") + "</color>");
							}
						}
					}
				}
			}

			/// <summary>
			/// Starts from the row text and adds one line per dependency. The first failing check
			/// decides that line, in this order: missing, outdated, disabled, otherwise required.
			/// The mod description, if present, comes last.
			/// </summary>
			public StringBuilder GetDescriptionText(bool isNewWorld)
			{
				StringBuilder builder = GetItemText(isNewWorld);

				if (Mod != null && Mod.dependencies != null && Mod.dependencies.Length != 0)
				{
					for (int i = 0; i < Mod.dependencies.Length; i++)
					{
						ModInfoJSONContent.ModDescription.Dependency dependency = Mod.dependencies[i];

						if (Dependencies[i] == null)
						{
							builder.AppendLine().Append("<color=#ff2323>").Append(Locale.GetTranslation("singleplayermenu.modslist.missingdependency")).Append("</color> >").Append(dependency.minversion).Append(" ").Append(dependency.name);
							continue;
						}
						if (!VersionTracker.Version.TryParse(Mod.dependencies[i].minversion, out VersionTracker.Version requiredMinVersion) ||
							!VersionTracker.Version.TryParse(Dependencies[i].Mod.version, out VersionTracker.Version dependencyVersion) ||
							requiredMinVersion.IsNewerThan(dependencyVersion))
						{
							builder.AppendLine().Append("<color=#ff2323>").Append(Locale.GetTranslation("singleplayermenu.modslist.outdateddependency")).Append("</color> >").Append(dependency.minversion).Append(" ").Append(dependency.name);
							continue;
						}
						if (!Dependencies[i].Entry.EnabledNew)
						{
							builder.AppendLine().Append("<color=yellow>").Append(Locale.GetTranslation("singleplayermenu.modslist.disableddependency")).Append("</color> >").Append(dependency.minversion).Append(" ").Append(dependency.name);
							continue;
						}
						builder.AppendLine().Append(Locale.GetTranslation("singleplayermenu.modslist.requireddependency")).Append(" >").Append(dependency.minversion).Append(" ").Append(dependency.name);
					}
				}

				if (Mod != null && !String.IsNullOrWhiteSpace(Mod.description))
				{
					builder.AppendLine().Append(Mod.description);
				}

				return builder;
			}
		}
	}
}
