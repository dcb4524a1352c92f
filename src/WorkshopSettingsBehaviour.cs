/*
 * Drives the menu panel that creates a world from a subscribed workshop scenario. On enable it
 * reads each workshop folder's scenario description, fills the dropdown, selects the first entry,
 * and decides whether cloud sync is offered. SetScenarioIndex loads that scenario's mod settings
 * into ModState and shows them. CanMake validates the name and selection. GetOptions returns the
 * target options plus a deferred action that copies the scenario folder into savegames and
 * rewrites its config using ModState. WorldDescription, ModState and cloudSyncState are the state
 * these steps share.
 */
using Welremex;
using Newtonsoft.Json;
using Steamworks;
using System;
using System.Collections.Generic;
using System.Linq;
using Assets.Scripts.UI.Elements;
using NetworkUI;
using NetworkUI.Items;
using Shared.Options;
using Welremex.Helpers;
using Welremex.UI.Localization;
using TMPro;
using System.IO;
using UnityEngine;

public class WorkshopSettingsBehaviour : MonoBehaviour
{
	public const string NO_ITEMS_KEY = "None";

	/// <summary>
	/// Decides whether WorldNameFull places the save under the per-account _cloud folder.
	/// </summary>
	private bool cloudSyncState;

	public PipInputField _WorldNameField;

	public PipDropdown _WorldOptionsDropdown;

	public TextMeshProUGUI _SelectedWorldDescription;

	public RectTransform _ModMenuParent;

	public SingleplayerMenu _ParentMenu;

	public PipToggle CloudSyncToggle;

	private ModLoader.ModLoadingState ModState;

	public string WorldName { get; set; }
	/// <summary>
	/// With cloud sync on, the save goes under _cloud/&lt;Steam account id&gt;/&lt;name&gt; inside
	/// the savegames folder.
	/// </summary>
	public string WorldNameFull => cloudSyncState
		? $"_cloud/{SteamUser.GetSteamID().GetAccountID().m_AccountID}/{WorldName}"
		: WorldName;
	public string WorldPath => "gamedata/savegames/" + WorldNameFull;

	private List<WorkshopWorldDescription> WorldDescriptions = new List<WorkshopWorldDescription>();

	public WorkshopWorldDescription WorldDescription { get; set; }

	private void OnEnable()
	{
		// Cleared on each enable so that reopening the panel doesn't duplicate entries.
		WorldDescriptions.Clear();

		SetWorldName(null);

		// Fetch all existing world descriptions
		SteamManager.GetWorkshopFolders().AsParallel().ForAll(tuple =>
		{
			// Folders whose scenarioInfo.json doesn't deserialize are skipped. ForAll runs on
			// several threads, so the add is locked and entries arrive in no fixed order.
			if (JSONHelper.Deserialize<WorkshopWorldDescription>(Path.Combine(tuple.Item2, "scenarioInfo.json"),
				    out WorkshopWorldDescription w))
			{
				w.folder = tuple.Item2;
				lock (WorldDescriptions)
				{
					WorldDescriptions.Add(w);
				}
			}
		});

		// The placeholder entry has no folder, so CanMake returns Error while it is selected.
		if (WorldDescriptions.Count == 0)
		{
			// No worlds configured
			WorldDescriptions.Add(new WorkshopWorldDescription { name = NO_ITEMS_KEY, description = "singleplayermenu.nosubscribeditems" });
		}

		_WorldOptionsDropdown.ClearOptions();
		_WorldOptionsDropdown.AddOptions(
			WorldDescriptions.Select(
				delegate(WorkshopWorldDescription description)
				{
					return description.name;
				}
			).ToList()
		);
		_WorldOptionsDropdown.value = 0;
		// Called directly so that the description text and mod settings match the preselected
		// entry.
		SetScenarioIndex(0);

		// Cloud sync starts off and locked. It is enabled only under Steam, when both account and
		// app cloud are on and the quota has room.
		cloudSyncState = false;
		this.CloudSyncToggle.SetIsOnWithoutNotify(false);
		this.CloudSyncToggle.interactable = false;
		if (SteamManager.IsSteam)
		{
			bool accountState = SteamRemoteStorage.IsCloudEnabledForAccount();
			bool appState = SteamRemoteStorage.IsCloudEnabledForApp();
			Log.Write($"Cloud sync: account = {accountState}, app = {appState}");
			if (accountState && appState)
			{
				SteamRemoteStorage.GetQuota(out ulong total, out ulong available);
				// Shifting right by 10 converts bytes to KiB.
				Log.Write($"Cloud sync quota: {available >> 10} KiB out of {total >> 10} KiB left");
				// 50ul << 20 is 52,428,800 bytes, which is 50 MiB.
				if (available > (50ul << 20))
				{
					cloudSyncState = true;
					this.CloudSyncToggle.SetIsOnWithoutNotify(true);
					this.CloudSyncToggle.interactable = true;
				}
			}
		}
	}

	public WorkshopWorldOptions GetOptions(ref Action onCompleteAction)
	{
		// The lambda reads WorldDescription, WorldPath and ModState when it runs, not when
		// GetOptions is called. Changes made in between therefore affect the copy.
		onCompleteAction = (Action)(() =>
		{
			// Copy workshop/savegames contents to game folder
			Log.Write("Copying workshop save data to savegames folder...");
			IOHelper.CopyDirectory(
				new DirectoryInfo(this.WorldDescription.folder),
				new DirectoryInfo(this.WorldPath),
				recursive: true
			);

			// Modify the config file to make it a singleplayer/multiplayer save
			var worldType = this.ModState.WorldConfigFile.WorldType;
			// WorldType 2 marks a multiplayer save and 1 everything else.
			int shouldBeWorldType = _ParentMenu.Type == SingleplayerMenu.EWorldType.Multiplayer ? 2 : 1; // set to 2 for MP
			if (worldType != shouldBeWorldType)
			{
				Log.Write("Changing WorldType from {0} to {1}", worldType, shouldBeWorldType);
				this.ModState.WorldConfigFile.WorldType = shouldBeWorldType;
			}

			// Force-reserialize all mods/homeland etc
			Log.Write("Serializing configured world/mod state");
			// Writes the possibly changed config, with the mod state, into the copied world
			// folder.
			this.ModState.WorldConfigFile.Serialize(this.ModState, WorldPath, true);
		});
		return new WorkshopWorldOptions { WorkshopPath = WorldDescription.folder, WorldName = WorldNameFull };
	}

	public EMakeResult CanMake()
	{
		// Checks run in order and the first failure is returned. A missing name is reported before
		// a missing selection.
		if (string.IsNullOrWhiteSpace(WorldName)) { return EMakeResult.MissingWorldName; }
		if (WorldDescription == null) { return EMakeResult.Error; }
		if (WorldDescription.folder == null) { return EMakeResult.Error; }
		if (!WorldDescription.IsCompatible) { return EMakeResult.NotCompatible; }
		// On Steam, the name is also checked under the cloud path whatever the toggle says, so it
		// can't clash in either location.
		if (Directory.Exists("gamedata/savegames/" + WorldName)) { return EMakeResult.AlreadyExists; }
		if (SteamManager.IsSteam)
		{
			var dir = $"gamedata/savegames/_cloud/{SteamUser.GetSteamID().GetAccountID().m_AccountID}/{WorldName}";
			if (Directory.Exists(dir)) { return EMakeResult.AlreadyExists; }
		}
		return EMakeResult.Success;
	}

	public void SetCloudSync(bool state)
	{
		this.cloudSyncState = state;
	}

	public void SetWorldName(string name)
	{
		WorldName                    = name;
		this._WorldNameField.text = name;
	}

	public void SetScenarioIndex(int i)
	{
		// An out-of-range index clears the selection and the shown mod settings.
		if (i < 0 || i >= WorldDescriptions.Count)
		{
			WorldDescription = null;
			_ParentMenu.ClearModSettings(_ModMenuParent);
			return;
		}

		WorldDescription = WorldDescriptions[i];
		// A scenario counts as compatible only if its folder contains world.sqlite3.
		WorldDescription.IsCompatible = File.Exists(WorldDescription.folder + "/world.sqlite3");

		this._SelectedWorldDescription.SetText(Locale.GetTranslation(WorldDescription.description));

		// .Result blocks until the mod settings have loaded.
		this.ModState = ModLoader.ModLoader.GetModSettings(WorldDescription.folder, SteamManager.GetWorkshopFolders()).Result;

		// Clears the previous scenario's controls before spawning the new ones.
		_ParentMenu.ClearModSettings(_ModMenuParent);
		_ParentMenu.SpawnModSettings(_ModMenuParent, this.ModState, false);

		// Add compatibility label if it is incompatible
		if (!WorldDescription.IsCompatible)
		{
			LabelData labelData = new LabelData(
				text: "<color=yellow>" + Locale.GetTranslation("singleplayermenu.legacyworldhint") + "</color>",
				alignment: ELabelAlignment.Default,
				maxFont: 16,
				localizationType: LabelData.ELocalizationType.None);
			var (rectTransform, _) = CommonMethods.CreateLabel(
				fallbackTextColor: Color.white,
				labelData: labelData,
				parent: _ModMenuParent,
				insetTop: 0f,
				insetSide: 4f,
				height: -1f,
				width: _ModMenuParent.sizeDelta.x,
				allowShrinking: false);
			rectTransform.GetComponent<TextMeshProUGUI>().margin = new Vector4(6f, 0f, 6f, 0f);
			// Moves the warning label above the mod settings spawned just before.
			rectTransform.SetAsFirstSibling();
		}
	}

	public enum EMakeResult
	{
		Error,
		MissingWorldName,
		NotCompatible,
		AlreadyExists,
		Success
	}

	/// <summary>
	/// Deserialized from scenarioInfo.json. folder and IsCompatible are ignored by JSON and filled
	/// in by this class.
	/// </summary>
	public class WorkshopWorldDescription
	{
		public string name;
		public string description;
		[JsonIgnore]
		public string folder;
		[JsonIgnore]
		public bool IsCompatible;
	}
}
