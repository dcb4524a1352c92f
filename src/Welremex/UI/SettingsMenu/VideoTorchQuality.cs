/*
 * Fills a four-entry dropdown with localized Maximum, High, Medium and Low labels, shows
 * SettingsVideo.ActiveSettings.TorchQuality on it each frame and writes picks back through Set.
 */
using System.Collections.Generic;
using Assets.Scripts.UI.Elements;
using Welremex.UI.Localization;
using TMPro;
using UnityEngine;

namespace Welremex.UI.SettingsMenu
{
	public class VideoTorchQuality : MonoBehaviour
	{
		private PipDropdown setting;

		private void Start()
		{
			setting = GetComponent<PipDropdown>();
			data.Clear();
			// Index 0 is Maximum through 3 for Low; Set and Update cast these indices to and from
			// ETorchQuality unchanged, so this order must match the enum's values.
			data.Add(new TMP_Dropdown.OptionData(Locale.GetTranslation("settingsmenu.qualitymaximum")));
			data.Add(new TMP_Dropdown.OptionData(Locale.GetTranslation("settingsmenu.qualityhigh")));
			data.Add(new TMP_Dropdown.OptionData(Locale.GetTranslation("settingsmenu.qualitymedium")));
			data.Add(new TMP_Dropdown.OptionData(Locale.GetTranslation("settingsmenu.qualitylow")));
			setting.options = data;
		}

		private void Update()
		{
			if (setting.value != (int)SettingsVideo.ActiveSettings.TorchQuality)
			{
				setting.value = (int)SettingsVideo.ActiveSettings.TorchQuality;
			}
		}

		private List<TMP_Dropdown.OptionData> data = new List<TMP_Dropdown.OptionData>();

		public void Set(int value)
		{
			SettingsVideo.ActiveSettings.TorchQuality = (SettingsVideo.ETorchQuality)value;
		}
	}
}
