/*
 * Drives a quality-preset dropdown whose entry 0 is a custom label and entries 1 to 7 are the
 * seven fixed combinations built once in the static constructor. Start fills the labels, Set
 * copies the chosen combination into SettingsVideo.ActiveSettings, and Update moves the dropdown
 * each frame to whichever preset equals the active settings, or to the custom entry when none
 * does.
 */
using System.Collections.Generic;
using Assets.Scripts.UI.Elements;
using Welremex.UI.Localization;
using TMPro;
using UnityEngine;
namespace Welremex.UI.SettingsMenu
{
	public class VideoPreset : MonoBehaviour
	{
		private PipDropdown setting;
		/// <summary>
		/// Shared by every instance; its order must match labels 1 to 7 added in Start, since
		/// dropdown index i maps to Presets[i - 1].
		/// </summary>
		private static List<SettingsVideo.SettingsCombination> Presets;

		static VideoPreset()
		{
			var presets = new List<SettingsVideo.SettingsCombination>();
			presets.Add(new SettingsVideo.SettingsCombination(SettingsVideo.SettingsCombination.EPreset.Maximum));
			presets.Add(new SettingsVideo.SettingsCombination(SettingsVideo.SettingsCombination.EPreset.VeryHigh));
			presets.Add(new SettingsVideo.SettingsCombination(SettingsVideo.SettingsCombination.EPreset.High));
			presets.Add(new SettingsVideo.SettingsCombination(SettingsVideo.SettingsCombination.EPreset.Medium));
			presets.Add(new SettingsVideo.SettingsCombination(SettingsVideo.SettingsCombination.EPreset.Low));
			presets.Add(new SettingsVideo.SettingsCombination(SettingsVideo.SettingsCombination.EPreset.VeryLow));
			presets.Add(new SettingsVideo.SettingsCombination(SettingsVideo.SettingsCombination.EPreset.Minimum));
			Presets = presets;
		}
		private void Start()
		{
			setting = GetComponent<PipDropdown>();
			data.Clear();
			// Index 0 is the custom entry and has no matching preset.
			data.Add(new TMP_Dropdown.OptionData(Locale.GetTranslation("settingsmenu.qualitycustom")));
			data.Add(new TMP_Dropdown.OptionData(Locale.GetTranslation("settingsmenu.qualitymaximum")));
			data.Add(new TMP_Dropdown.OptionData(Locale.GetTranslation("settingsmenu.qualityveryhigh")));
			data.Add(new TMP_Dropdown.OptionData(Locale.GetTranslation("settingsmenu.qualityhigh")));
			data.Add(new TMP_Dropdown.OptionData(Locale.GetTranslation("settingsmenu.qualitymedium")));
			data.Add(new TMP_Dropdown.OptionData(Locale.GetTranslation("settingsmenu.qualitylow")));
			data.Add(new TMP_Dropdown.OptionData(Locale.GetTranslation("settingsmenu.qualityverylow")));
			data.Add(new TMP_Dropdown.OptionData(Locale.GetTranslation("settingsmenu.qualityminimum")));
			setting.options = data;
		}

		private void Update()
		{
			int presetIndex = MatchExistingToIndex();
			if (setting.value != presetIndex)
			{
				setting.value = presetIndex;
			}
		}

		private List<TMP_Dropdown.OptionData> data = new List<TMP_Dropdown.OptionData>();

		public void Set(int value)
		{
			// Picking the custom entry leaves the active settings as they are; value 3, for
			// example, applies Presets[2], the High combination.
			if (value != 0)
			{
				SettingsVideo.ActiveSettings = Presets[value - 1];
			}
		}

		private static int MatchExistingToIndex()
		{
			for (int i = 0; i < Presets.Count; i++)
			{
				if (Presets[i].Equals(SettingsVideo.ActiveSettings))
				{
					// Offset by one to skip the custom entry: a match at Presets[0] (Maximum)
					// selects dropdown entry 1.
					return i + 1;
				}
			}
			return 0;
		}
	}
}
