/*
 * Lists the save folders under gamedata/savegames/ as LoadingMenuItem rows, and under Steam it
 * also lists the account's _cloud subfolder. Each folder is classified by its world config or by
 * legacy marker files. The player can sort, select, delete or load a row. Selecting goes through
 * SetNewSelectedItem, which stores the row in the MenuState struct, loads that world's mod
 * settings and rebuilds the details panel. Loading runs CheckModsLoadWorld, then OnModsConfirmed,
 * then OnConverterConfirmed, and each step stops unless the selection is valid before the parent
 * menu takes over.
 */
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System;
using System.Text;
using NetworkUI;
using Newtonsoft.Json;
using Welremex;
using Welremex.Helpers;
using Welremex.UI.Localization;
using Shared;
using Steamworks;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class LoadingMenu : MonoBehaviour
{
	/// <summary>
	/// IsLoadable accepts only Singleplayer, Coop and Mixed, so LegacyWorld and Folder rows are
	/// listed but cannot be loaded.
	/// </summary>
	public enum ELoadWorldState
	{
		Folder = 0,
		LegacyWorld = 1,
		Singleplayer = 2,
		Coop = 3,
		Mixed = 4
	}

	public SingleplayerMenu MenuParent;
	public LoadingMenuItem ItemPrototype;
	public RectTransform ItemContainer;
	public Sprite DescendingSprite;
	public Sprite AscendingSprite;
	public Sprite TransparentSprite;
	public Image NameSortIndicator;
	public Image DateSortIndicator;
	public Text WorldDeleteSubject;
	public Button ButtonWorldDelete;
	public Button ButtonLoadSingleplayer;
	public Button ButtonLoadMultiplayer;
	public RectTransform WorldDetailsContentParent;
	public GameObject ModsChangedMenu;
	public TextMeshProUGUI ModsChangedText;

	/// <summary>
	/// For each column, 0 means it is not the active sort, 1 means its ascending comparer ran last
	/// and 2 means its descending one did. Sorting one column sets the other back to 0.
	/// </summary>
	private int dateSorting;
	private int nameSorting;
	/// <summary>
	/// This is a mutable struct kept in a field, and its methods are called directly on that field
	/// so their changes stick. Copying it into a local first would update only the copy.
	/// </summary>
	private MenuState selectedState;
	private string deleteWorldPath;

	private List<LoadingMenuItem> items = new List<LoadingMenuItem>(10);

	public string SelectedWorldPath { get { return selectedState.WorldPath; } }

	public ELoadWorldState SelectedWorldState { get { return this.selectedState.Item.WorldState; } }

	/// <summary>
	/// Activating clears the selection and sort state and rebuilds the list from disk, which leaves
	/// the first row selected. Deactivating also scrolls back to the top and destroys every row. A
	/// call with the current state does nothing.
	/// </summary>
	public void SetActive(bool state)
	{
		if (this.gameObject.activeSelf == state)
		{
			return;
		}

		if (state)
		{
			this.SetNewSelectedItem(null, null);
			this.dateSorting = 0;
			this.nameSorting = 0;
			this.ReloadList();
		}
		else
		{
			this.SetNewSelectedItem(null, null);
			this.dateSorting = 0;
			this.nameSorting = 0;
			ItemContainer.GetComponentInParent<ScrollRect>(true).verticalScrollbar.value = 1;
			for (int i = 0; i < this.items.Count; i++)
			{
				UnityEngine.Object.Destroy(this.items[i].gameObject);
			}

			this.items.Clear();
		}

		this.gameObject.SetActive(state);
	}

	/// <summary>
	/// Pass null, null to clear the selection. Storing the selection also loads the world's mod
	/// settings. Loading as multiplayer additionally needs Steam.
	/// </summary>
	public void SetNewSelectedItem(LoadingMenuItem item, string worldPath)
	{
		this.selectedState.SetSelection(item, worldPath);
		if (item != null) {
			item.OnSetSelection();
		}

		this.ButtonWorldDelete.interactable = item != null;

		this.ButtonLoadSingleplayer.interactable	= item != null && item.WorldState.IsLoadable();

		this.ButtonLoadMultiplayer.interactable		= item != null
													&& item.WorldState.IsLoadable()
													&& SteamManager.IsSteam;

		var netMenu = new NetworkMenu();

		netMenu.Items.Add(new NetworkUI.Items.Label(new LabelData(Locale.GetTranslationFormat("singleplayermenu.selectedfolder", Path.GetFileName(worldPath)), ELabelAlignment.Default)));

		float scrollPosition;

		// Unloadable worlds get no mod settings. A legacy world shows only a hint, and any other
		// unloadable state leaves the panel empty.
		if (item != null && !item.WorldState.IsLoadable()) {
			this.MenuParent.ClearModSettings(this.WorldDetailsContentParent);
			if (item.WorldState == ELoadWorldState.LegacyWorld) {
				netMenu.Items.Add(new NetworkUI.Items.Label("singleplayermenu.legacyworldhint"));
				netMenu.Spawn(this.WorldDetailsContentParent, out scrollPosition);
			}
			return;
		}

		this.MenuParent.ClearModSettings(this.WorldDetailsContentParent);

		if (item != null)
		{
			// Cloud sync is offered only when Steam runs, cloud is enabled for both the account
			// and the app, and the second value from GetQuota exceeds 52428800 bytes (50 MiB).
			bool isCloudSaveAvailable = SteamManager.IsSteam
				&& SteamRemoteStorage.IsCloudEnabledForAccount()
				&& SteamRemoteStorage.IsCloudEnabledForApp();

			if (isCloudSaveAvailable)
			{
				ulong cloudSaveSpaceAvailableBytes, cloudSaveSpaceFullBytes;
				SteamRemoteStorage.GetQuota(out cloudSaveSpaceAvailableBytes, out cloudSaveSpaceFullBytes);
				isCloudSaveAvailable = cloudSaveSpaceFullBytes > 52428800ul;
			}

			if (isCloudSaveAvailable)
			{

				// Both keys start at the row's cloud state, and only the toggle writes the first
				// one. This lets the listener tell whether the toggle now differs from where it
				// began.
				netMenu.LocalStorage["client.cloudsyncstate"]		= item.IsCloudSync;
				netMenu.LocalStorage["client.cloudsyncstatestart"]	= item.IsCloudSync;

				// When the toggle differs from its start, the world folder is moved between
				// gamedata/savegames/<name> and _cloud/<account id>/<name> by copy, verify, then
				// delete. If the destination already exists, nothing moves. If verification fails,
				// the copy is deleted so only the source remains. Afterwards the row at the
				// destination path is reselected.
				netMenu.OnLocalStorageChanged.AddListener(() => {
					var isCloudSyncNow	= netMenu.LocalStorage.Value<bool>("client.cloudsyncstate");
					var isCloudSyncInit = netMenu.LocalStorage.Value<bool>("client.cloudsyncstatestart");
					if (isCloudSyncInit == isCloudSyncNow)
						return;

					uint accountId		= SteamUser.GetSteamID().GetAccountID().m_AccountID;
					var worldDirName	= Path.GetFileName(worldPath);
					var localSaveFolder	= "gamedata/savegames/" + worldDirName;
					var cloudSaveFolder	= string.Format("gamedata/savegames/_cloud/{0}/{1}", accountId, worldDirName);
					
					string sourceFolder, destinationFolder;
					if (isCloudSyncNow)
					{
						sourceFolder		= localSaveFolder;
						destinationFolder	= cloudSaveFolder;
					}
					else
					{
						sourceFolder		= cloudSaveFolder;
						destinationFolder	= localSaveFolder;
					}

					Log.Write($"Cloud sync from {isCloudSyncInit} to {isCloudSyncNow} for worldPath: {worldPath}. Copy dir from {sourceFolder} to {destinationFolder}");

					var sourceDir	= new DirectoryInfo(sourceFolder);
					var destDir		= new DirectoryInfo(destinationFolder);

					if (destDir.Exists)
					{
						Log.WriteWarning($"Cloud sync change from {isCloudSyncInit} to {isCloudSyncNow} cancelled because destination {destinationFolder} already exists");
						return;
					}

					IOHelper.CopyDirectory(sourceDir, destDir, true);

					var isSuccessfulCopy = IOHelper.VerifyCopy(sourceDir, destDir, true);
					if (isSuccessfulCopy)
					{
						Log.Write("Verified copy file lengths & directories, deleting original");
						sourceDir.Delete(true);
					}
					else
					{
						Log.WriteWarning("Failed to verify the save copy required to change cloud sync state; undoing copy to return to known state");
						destDir.Delete(true);
					}

					this.dateSorting = 0;
					this.nameSorting = 0;
					this.ReloadList();

					for (int i = 0; i < items.Count; i++)
					{
						if (items[i].Path == destinationFolder)
						{
							SetNewSelectedItem(items[i], items[i].Path);
							return;
						}
					}

					SetNewSelectedItem(null, null);
				});

				netMenu.Items.Add(new NetworkUI.Items.Toggle(new LabelData("singleplayermenu.cloudsync", ELabelAlignment.Default, 16, LabelData.ELocalizationType.None), "client.cloudsyncstate"));

			}
		}
		
		netMenu.Spawn(this.WorldDetailsContentParent, out scrollPosition);

		this.MenuParent.SpawnModSettings(this.WorldDetailsContentParent, selectedState.Mods, false);
	}

	/// <summary>
	/// Destroys all rows and scans the save folders, creating the folder first so the scan has a
	/// directory to read. It builds one row per recognised world, then sorts the rows and restores
	/// the selection.
	/// </summary>
	private void ReloadList()
	{
		for (int i = 0; i < items.Count; i++)
		{
			UnityEngine.Object.Destroy(this.items[i].gameObject);
		}

		this.items.Clear();

		IOHelper.CreateDirectoryFromFile("gamedata/savegames/");
		var directories = Directory.GetDirectories("gamedata/savegames/", "*", SearchOption.TopDirectoryOnly);

		// add cloud save folders...
		if (SteamManager.IsSteam)
		{
			// The cloud paths keep the _cloud prefix, which LoadingMenuItem uses to flag cloud
			// saves.
			directories = directories.Concat(Directory.GetDirectories(string.Format("gamedata/savegames/_cloud/{0}/", SteamUser.GetSteamID().GetAccountID().m_AccountID), "*", SearchOption.TopDirectoryOnly)).ToArray();
		}

		// A readable config maps WorldType to a state and dates the row by world.sqlite3, and an
		// unknown WorldType throws out of the loop below. Without a config, settings_readonly.json
		// or a regions folder marks a legacy world dated by the folder itself. Any other folder
		// yields null and gets no row. AsParallel does not keep input order, but the sort below
		// replaces it.
		IEnumerable<(string directory, ELoadWorldState state, string writeTime)?> loadTasks =
			from directory in directories.AsParallel()
			let config = WorldConfigFile.Deserialize(directory)
			where directory != "gamedata/savegames/_cloud" // skip cloud save parent folder
			let lastEditDate = Directory.GetLastWriteTime(directory)
			select
				config != null
					? (directory, config switch {
						{ WorldType: WorldConfigFile.GlobalDataType.Mixed }			=> ELoadWorldState.Mixed,
						{ WorldType: WorldConfigFile.GlobalDataType.Singleplayer }	=> ELoadWorldState.Singleplayer,
						{ WorldType: WorldConfigFile.GlobalDataType.Coop }			=> ELoadWorldState.Coop,
						_															=> throw new ArgumentOutOfRangeException()
					}, File.GetLastWriteTime(directory + "/world.sqlite3").ToString("yyyy-MM-dd - HH:mm"))
				: File.Exists(directory + "/settings_readonly.json") // backwards compat; all worlds launched used to have this.
					? (directory, ELoadWorldState.LegacyWorld, lastEditDate.ToString("yyyy-MM-dd - HH:mm"))
				: Directory.Exists(directory + "/regions") // really old pre-beta.
					? (directory, ELoadWorldState.LegacyWorld, lastEditDate.ToString("yyyy-MM-dd - HH:mm"))
				: ((string, ELoadWorldState, string)?)null
			;

		foreach ((string directory, ELoadWorldState loadWorldState, string writeTime)? task in loadTasks)
		{
			if (task is { } data)
			{
				LoadingMenuItem newItem = UnityEngine.Object.Instantiate(this.ItemPrototype);
				newItem.SetData(data.directory, data.writeTime, data.loadWorldState, this.ItemContainer);
				this.items.Add(newItem);
			}
		}

		// Flipping the stored direction cancels the flip inside the sort method, so a reload keeps
		// the previous order. For example, nameSorting 2 becomes 1, SortAlphabet sees 1, sorts
		// descending and stores 2 again.
		if (this.nameSorting != 0)
		{
			this.nameSorting = (this.nameSorting == 1) ? 2 : 1;
			this.SortAlphabet();
		}
		else if (this.dateSorting != 0)
		{
			this.dateSorting = (this.dateSorting == 1) ? 2 : 1;
			this.SortDate();
		}
		else
		{
			this.SortDate();
		}

		// The old rows were destroyed, so a kept path is re-pointed at its new row, which also
		// reloads its mod settings.
		if (this.selectedState.WorldPath != null)
		{
			foreach (var item in items)
			{
				if (item.Path == this.selectedState.WorldPath)
				{
					this.selectedState.SetSelection(item, this.selectedState.WorldPath);
					break;
				}
			}
		}

		// Unity's overloaded null check treats a destroyed object as null, so a selection whose
		// path has no new row is cleared here.
		if (this.selectedState.Item == null)
		{
			this.selectedState.Reset();
		}

		if (this.selectedState.WorldPath == null && this.items.Count > 0)
		{
			EventSystem.current.SetSelectedGameObject(this.items[0].gameObject);
			this.SetNewSelectedItem(this.items[0], this.items[0].Path);
		}
	}


	/// <summary>
	/// From state 0 or 1 this applies the descending comparer and stores 2; from state 2 it applies
	/// the ascending comparer and stores 1. Setting sibling indices afterwards makes the layout
	/// follow the list order.
	/// </summary>
	public void SortAlphabet()
	{
		if (this.nameSorting == 0 || this.nameSorting == 1)
		{
			this.items.Sort(LoadingMenuItem.CompareByNameDescending);
			this.NameSortIndicator.sprite = this.DescendingSprite;
			this.nameSorting = 2;
		}
		else
		{
			this.items.Sort(LoadingMenuItem.CompareByNameAscending);
			this.NameSortIndicator.sprite = this.AscendingSprite;
			this.nameSorting = 1;
		}

		this.dateSorting = 0;
		this.DateSortIndicator.sprite = TransparentSprite;
		for (int i = 0; i < this.items.Count; i++)
		{
			this.items[i].SetIndex(i);
		}
	}

	/// <summary>
	/// Only state 1 leads to the descending comparer, while 0 and 2 lead to ascending. This means
	/// the first date sort after a name sort is always ascending.
	/// </summary>
	public void SortDate()
	{
		if (this.dateSorting == 1)
		{
			this.items.Sort(LoadingMenuItem.CompareByDateDescending);
			this.DateSortIndicator.sprite = this.DescendingSprite;
			this.dateSorting = 2;
		}
		else
		{
			this.items.Sort(LoadingMenuItem.CompareByDateAscending);
			this.DateSortIndicator.sprite = this.AscendingSprite;
			this.dateSorting = 1;
		}

		this.NameSortIndicator.sprite = TransparentSprite;
		this.nameSorting = 0;
		for (int i = 0; i < this.items.Count; i++)
		{
			this.items[i].SetIndex(i);
		}
	}

	struct MenuState
	{
		public bool IsValid { get { return this.Item != null && this.WorldPath != null; } }
		public bool RequiresModConfirmation;
		public bool RequiresHostingSettings;
		public LoadingMenuItem Item;
		public string WorldPath;
		public ModLoader.ModLoadingState Mods;

		public void SerializeModState(bool updateVersions)
		{
			this.Mods.WorldConfigFile.Serialize(this.Mods, this.WorldPath, updateVersions);
		}

		/// <summary>
		/// The previous row is un-highlighted unless it is the same row. A null path clears Mods;
		/// otherwise the mod settings are fetched and waited for through Result.
		/// </summary>
		public void SetSelection(LoadingMenuItem item, string worldPath)
		{
			if (this.Item != null && this.Item != item) {
				this.Item.OnResetSelection();
			}
			this.Item = item;
			this.WorldPath = worldPath;
			if (worldPath == null)
			{
				this.Mods = null;
				return;
			}
			this.Mods = ModLoader.ModLoader.GetModSettings(worldPath, SteamManager.GetWorkshopFolders()).Result;
		}

		public void Reset()
		{
			if (this.Item != null) {
				this.Item.OnResetSelection();
			}
			this.Item = null;
			this.WorldPath = null;
		}
	}

	public void SerializeModState()
	{
		this.selectedState.SerializeModState(true);
	}

	/// <summary>
	/// Every mod change item from the parent menu appends its changes to the message. If any
	/// reports a change, the dialog waits for OnModsConfirmed or OnModConfirmationCancelled.
	/// Otherwise loading continues at once.
	/// </summary>
	public void CheckModsLoadWorld()
	{
		if (!this.selectedState.IsValid)
		{
			return;
		}

		var items = this.MenuParent.GetModChangeItems();

		var output = new StringBuilder();
		output.AppendFormat(Locale.GetTranslation("singleplayermenu.modschanged.main"), Path.GetFileName(this.selectedState.WorldPath));
		output.AppendLine();
		output.AppendLine();

		bool modsChanged = false;

		for (int i = 0; i < items.Count; i++)
		{
			var m = items[i];
			modsChanged |= m.GetModsChangedString(output);
		}

		var requireModConfirmation		= modsChanged;
		var requireHostingModSettings	= this.MenuParent.Type == SingleplayerMenu.EWorldType.Multiplayer;

		this.selectedState.RequiresModConfirmation		= requireModConfirmation;
		this.selectedState.RequiresHostingSettings		= requireHostingModSettings;

		if (requireModConfirmation)
		{
			this.ModsChangedMenu.SetActive(true);
			this.ModsChangedText.SetText(output);
			return;
		}

		this.OnModsConfirmed();
	}

	public void OnModsConfirmed()
	{
		if (!this.selectedState.IsValid)
		{
			Log.WriteWarning("Clicked OnModsConfirmed, but state invalid? ");
			return;
		}

		this.ModsChangedMenu.SetActive(false);
		this.OnConverterConfirmed();
	}

	/// <summary>
	/// Converts only two pairings: a Coop world launched in singleplayer, and a Singleplayer world
	/// launched in multiplayer, each using the current Steam ID. Every other pairing returns
	/// untouched. Without Steam, nothing is converted and only a log entry is written.
	/// </summary>
	public static void RunConverter(SingleplayerMenu.EWorldType loadType, ELoadWorldState worldType, string worldName)
	{
		switch (loadType)
		{
			default: return;
			case SingleplayerMenu.EWorldType.Singleplayer:
			{
				if (worldType != ELoadWorldState.Coop)
				{
					return;
				}

				if (SteamManager.IsSteam)
				{
					// we are loading a coop world into a singleplayer game, and steam is loaded. convert!
					var converter = new global::Shared.WorldConverting.MultiplayerTypeConverter(worldName);
					converter.PlayMultiplayerAsSingleplayer(SteamUser.GetSteamID());
				}
				else
				{
					Log.WriteWarning("Need to convert to sp, but don't have steam loaded so no steamID... will continue as whatever was last used as sp ID");
				}
				break;
			}
			case SingleplayerMenu.EWorldType.Multiplayer:
			{
				if (worldType != ELoadWorldState.Singleplayer)
				{
					return;
				}

				if (SteamManager.IsSteam == false)
				{
					Log.WriteError("Sp->Multiplayer conversion, but we're not in steam? eeeh");
					break;
				}

				var converter = new global::Shared.WorldConverting.MultiplayerTypeConverter(worldName);
				converter.ConvertSinglePlayerToMultiplayer(SteamUser.GetSteamID());
				break;
			}
		}
	}

	/// <summary>
	/// SetActive(true) returns early while the menu is still active, so the list reloads only if
	/// the menu was hidden.
	/// </summary>
	public void OnModConfirmationCancelled()
	{
		this.ModsChangedMenu.SetActive(false);
		this.SetActive(true);
	}

	public void OnConverterConfirmed()
	{
		if (!this.selectedState.IsValid)
		{
			return;
		}

		this.MenuParent.CompleteLoadSettings(this.SelectedWorldState, this.SelectedWorldPath);
		return;
	}

	/// <summary>
	/// The path is kept apart from the selection, so confirming deletes this folder even if the
	/// selection changes in between.
	/// </summary>
	public void DeleteWorld()
	{
		if (!String.IsNullOrWhiteSpace(this.selectedState.WorldPath))
		{
			this.deleteWorldPath = this.selectedState.WorldPath;
			this.WorldDeleteSubject.text = Path.GetFileName(this.selectedState.WorldPath);
			this.MenuParent.SetSubMenuIndex((int)SingleplayerMenu.ESubMenuType.Delete);
		}
	}

	/// <summary>
	/// Needs both a non-blank subject label and a remembered path. Deletes the folder recursively,
	/// clears the selection and returns to the load list.
	/// </summary>
	public void ConfirmDeleteWorld()
	{
		if (!String.IsNullOrWhiteSpace(this.WorldDeleteSubject.text))
		{
			if (this.deleteWorldPath != null)
			{
				Log.WriteWarning("Deleting " + this.deleteWorldPath);
				Directory.Delete(this.deleteWorldPath, true);
				this.selectedState.Reset();
				this.MenuParent.SetSubMenuIndex((int)SingleplayerMenu.ESubMenuType.LoadWorld);
			}
		}
	}
}

public static class Extension {
	public static bool IsLoadable(this LoadingMenu.ELoadWorldState state)
		=> state is LoadingMenu.ELoadWorldState.Singleplayer or LoadingMenu.ELoadWorldState.Coop or LoadingMenu.ELoadWorldState.Mixed;
}
