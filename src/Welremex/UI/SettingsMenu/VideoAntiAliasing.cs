/*
 * Shows ActiveSettings.AntiAliasing in this object's dropdown and writes dropdown indices back as
 * the enum. Any stored value of 3 or more is shown as entry 2.
 */
using UnityEngine;

namespace Welremex.UI.SettingsMenu
{
	public class VideoAntiAliasing : MonoBehaviour
	{
		private Assets.Scripts.UI.Elements.PipDropdown setting;

		private void Start()
		{
			setting = GetComponent<Assets.Scripts.UI.Elements.PipDropdown>();
		}

		private void Update()
		{
			int shownIndex = (int)SettingsVideo.ActiveSettings.AntiAliasing;
			if (shownIndex >= 3)
			{
				shownIndex = 2;
			}
			if (setting.value != shownIndex)
			{
				setting.value = shownIndex;
			}
		}

		public void Set(int value)
		{
			SettingsVideo.ActiveSettings.AntiAliasing = (SettingsVideo.EAntiAliasingType)value;
		}
	}
}
