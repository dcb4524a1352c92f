/*
 * Collects the settings for a new singleplayer world from the menu's fields and turns them into
 * NewWorldOptions. OnEnable resets everything each time the panel is shown: a fresh random seed,
 * an empty name, the default difficulty, cloud sync only when Steam reports room for it, and a
 * freshly spawned mod settings list. The UI fields then call the Set methods, which only store
 * values. CanMake gates creation on the name, and GetOptions returns the options plus a callback
 * that writes the chosen mod state into the new world's folder.
 */
using ColonySurvival.Client.Scenes.MainMenu.Base;
using Welremex;
using Shared.Options;
using Steamworks;
using System.Linq;
using System;
using Assets.Scripts.UI.Elements;
using UnityEngine;

public class GenerateWorldSettingsBehaviour : MonoBehaviour
{
    public string Seed { get; set; }

    public string WorldName { get; set; }

    /// <summary>
    /// With cloud sync on, the save goes under a per-account folder, so account ID 123 and name "A"
    /// give "_cloud/123/A"; with it off, the plain name is used.
    /// </summary>
    public string WorldNameFull
    {
        get
        {
            return cloudSyncState ? $"_cloud/{SteamUser.GetSteamID().GetAccountID().m_AccountID}/{WorldName}" : WorldName;
        }
    }

    public string WorldPath
    {
        get
        {
            return $"gamedata/savegames/{WorldNameFull}";
        }
    }
    
    private string DifficultyKey;

    private bool DifficultyIsLocked;

    private bool cloudSyncState;

    public SingleplayerMenu _ParentMenu;

    public RectTransform _ModMenuParent;

    [SerializeField]
    public ManagementObject BaseManagementObject;

    public PipInputField _SeedField;

    public PipInputField _WorldNameField;

    public PipDropdown _DifficultyDropdown;

    public PipToggle DifficultyLockedToggle;

    public PipToggle CloudSyncToggle;

    private ModLoader.ModLoadingState ModState;

    private void OnEnable()
    {
        // The int overload of Random.Range excludes its upper bound, so seeds run from 1001 to
        // int.MaxValue - 1.
        Seed = UnityEngine.Random.Range(1001, int.MaxValue).ToString();

        WorldName = null;

        ManagementObject.ServerSettingsFile saveFile = BaseManagementObject.ServerSettingsLoader.Result;

        DifficultyKey = saveFile.DifficultyOptions.Default;

        DifficultyIsLocked = false;

        // The without-notify setters update the controls without firing their listeners, so the
        // values just reset are not written over again.
        DifficultyLockedToggle.SetIsOnWithoutNotify(DifficultyIsLocked);

        // Reset cloud sync state and check if the feature is available
        cloudSyncState = false;
        CloudSyncToggle.SetIsOnWithoutNotify(false);
        // The toggle stays off and locked unless Steam is running, cloud is enabled for both
        // account and app, and more than 52,428,800 bytes (50 MiB) of quota remain.
        CloudSyncToggle.interactable = false;
        if (SteamManager.IsSteam)
        {
            var accCloudEnabled = SteamRemoteStorage.IsCloudEnabledForAccount();
            var appCloudEnabled = SteamRemoteStorage.IsCloudEnabledForApp();
            Log.Write($"Cloud sync: account = {accCloudEnabled}, app = {appCloudEnabled}");
            if (accCloudEnabled && appCloudEnabled)
            {
                SteamRemoteStorage.GetQuota(out var bytesTotal, out var bytesAvail);

                Log.Write($"Cloud sync quota: {bytesAvail / 1024} KiB out of {bytesTotal / 1024} KiB left");

                // 50 MiB should be enough for anyone™
                if (bytesAvail > 50 * 1024 * 1024)
                {
                    cloudSyncState = true;
                    CloudSyncToggle.SetIsOnWithoutNotify(true);
                    CloudSyncToggle.interactable = true;
                }
            }
        }

        _SeedField.text = Seed;

        _WorldNameField.text = null;

        // Options are built in Presets order, and SetDifficulty relies on that order when it maps
        // a dropdown index back to a preset key.
        _DifficultyDropdown.options = saveFile.DifficultyOptions.Presets.Select(pres => new TMPro.TMP_Dropdown.OptionData(Welremex.UI.Localization.Locale.GetTranslation(pres.LocaleKey))).ToList();

        _DifficultyDropdown.SetValueWithoutNotify(saveFile.DifficultyOptions.GetIndex(DifficultyKey));

        ModState = ModLoader.ModLoader.GetModSettings(null, SteamManager.GetWorkshopFolders()).Result;

        _ParentMenu.ClearModSettings(_ModMenuParent);
        _ParentMenu.SpawnModSettings(_ModMenuParent, this.ModState, true);
    }

    public NewWorldOptions GetOptions(ref System.Action OnCompleteWorldAction)
    {
        // The callback reads WorldPath when it runs, not when GetOptions is called, so it uses the
        // name and cloud sync state current at that moment.
        OnCompleteWorldAction = () =>
            {
                Log.Write("Serializing configured world/mod state ...");

                ModState.WorldConfigFile.Serialize(ModState, WorldPath, true);
            };

        string seed = Seed;

        // A seed field cleared to blank or whitespace gets a new random seed here instead of being
        // passed through.
        if (string.IsNullOrWhiteSpace(seed))
        {
            seed = UnityEngine.Random.Range(1001, int.MaxValue).ToString();
        }

        return new NewWorldOptions()
        {
            DifficultyKey = DifficultyKey,
            DifficultyIsLocked = DifficultyIsLocked,
            Seed = seed,
            WorldName = WorldNameFull,
        };
    }

    public bool CanMake()
    {

        // Creation is refused for a blank name, or when a save folder already exists under either
        // the plain name or the cloud-prefixed name; with cloud sync off, both checks test the
        // same path.
        if (string.IsNullOrWhiteSpace(WorldName))
        {
            return false;
        }

        if (System.IO.Directory.Exists("gamedata/savegames/" + WorldName + "/"))
        {
            return false;
        }

        if (System.IO.Directory.Exists("gamedata/savegames/" + WorldNameFull + "/"))
        {
            return false;
        }

        return true;
    }

    public void SerializeModState(string worldPath, bool updateVersions)
    {
        this.ModState.WorldConfigFile.Serialize(this.ModState, worldPath, updateVersions);
    }

    public void SetCloudSync(bool state)
    {
        cloudSyncState = state;
    }

    public void SetSeed(string val)
    {
        Seed = val;
    }

    public void SetColonyName(string name)
    {
        WorldName = name;
    }

    public void SetDifficulty(int index)
    {
        ManagementObject.ServerSettingsFile saveFile = BaseManagementObject.ServerSettingsLoader.Result;

        this.DifficultyKey = saveFile.DifficultyOptions.Presets[index].Key;
    }

    public void SetDifficultyIsLocked(bool state)
    {
        DifficultyIsLocked = state;
    }

}
