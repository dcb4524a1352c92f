/*
 * Fills a three-entry dropdown with localized High, Medium and Low labels and keeps it in step
 * with SettingsVideo.ActiveSettings.ShaderQuality in both directions.
 */
using System.Collections.Generic;
using Assets.Scripts.UI.Elements;
using Welremex.UI.Localization;
using TMPro;
using UnityEngine;

namespace Welremex.UI.SettingsMenu
{
	public class VideoShaderQuality : MonoBehaviour
	{
		private PipDropdown setting;

		private void Start()
		{
			setting = GetComponent<PipDropdown>();
			data.Clear();
			// Entry order High, Medium, Low is also the index order cast to and from
			// EShaderQuality in Set and Update.
			data.Add(new TMP_Dropdown.OptionData(Locale.GetTranslation("settingsmenu.qualityhigh")));
			data.Add(new TMP_Dropdown.OptionData(Locale.GetTranslation("settingsmenu.qualitymedium")));
			data.Add(new TMP_Dropdown.OptionData(Locale.GetTranslation("settingsmenu.qualitylow")));
			setting.options = data;
		}

		private void Update()
		{
			if (setting.value != (int)SettingsVideo.ActiveSettings.ShaderQuality)
			{
				setting.value = (int)SettingsVideo.ActiveSettings.ShaderQuality;
			}
		}

		/// <summary>
		/// Initialized with the instance, so Start can clear and fill it before handing it to the
		/// dropdown.
		/// </summary>
		private List<TMP_Dropdown.OptionData> data = new List<TMP_Dropdown.OptionData>();

		public void Set(int value)
		{
			SettingsVideo.ActiveSettings.ShaderQuality = (SettingsVideo.EShaderQuality)value;
		}
	}
}
