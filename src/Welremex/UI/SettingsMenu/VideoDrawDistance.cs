/*
 * Drives a four-entry dropdown for ActiveSettings.DrawDistance, with entries for very high, high,
 * medium and low quality mapping to 1024, 512, 256 and 128. Update re-selects the entry that
 * matches the stored distance, and Set converts a chosen index back to a distance.
 */
using System.Collections.Generic;
using Welremex.UI.Localization;
using UnityEngine;
using TMPro;
using Assets.Scripts.UI.Elements;

namespace Welremex.UI.SettingsMenu
{
	public class VideoDrawDistance : MonoBehaviour
	{
		private PipDropdown setting;

		private List<TMP_Dropdown.OptionData> data = new List<TMP_Dropdown.OptionData>();

		private void Start()
		{
			setting = GetComponent<PipDropdown>();
			data.Clear();
			data.Add(new TMP_Dropdown.OptionData(Locale.GetTranslation("settingsmenu.qualityveryhigh")));
			data.Add(new TMP_Dropdown.OptionData(Locale.GetTranslation("settingsmenu.qualityhigh")));
			data.Add(new TMP_Dropdown.OptionData(Locale.GetTranslation("settingsmenu.qualitymedium")));
			data.Add(new TMP_Dropdown.OptionData(Locale.GetTranslation("settingsmenu.qualitylow")));
			setting.options = data;
		}

		private void Update()
		{
			if (IndexToValue(setting.value) != SettingsVideo.ActiveSettings.DrawDistance)
			{
				setting.value = ValueToIndex(SettingsVideo.ActiveSettings.DrawDistance);
			}
		}

		public void Set(int value)
		{
			SettingsVideo.ActiveSettings.DrawDistance = IndexToValue(value);
		}

		/// <summary>
		/// An unknown index falls back to 256, the medium entry.
		/// </summary>
		private static int IndexToValue(int index)
		{
			return index switch
			{
				0 => 1024, 
				1 => 512, 
				2 => 256, 
				3 => 128, 
				_ => 256, 
			};
		}

		/// <summary>
		/// Any other value shows entry 0. For example, 2048 displays as 1024, and the stored
		/// distance itself is left unchanged.
		/// </summary>
		private static int ValueToIndex(int value)
		{
			switch (value)
			{
			case 1024:
				return 0;
			case 512:
				return 1;
			case 256:
				return 2;
			case 128:
				return 3;
			default:
				return 0;
			}
		}
	}
}
