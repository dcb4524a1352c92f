/*
 * Mirrors SettingsVideo.ActiveSettings.SunShadowQuality in a dropdown each frame and stores the
 * picked index back into it through Set.
 */
using Assets.Scripts.UI.Elements;
using UnityEngine;

namespace Welremex.UI.SettingsMenu
{
	public class VideoSunShadowQuality : MonoBehaviour
	{
		private PipDropdown setting;

		private void Start()
		{
			setting = GetComponent<PipDropdown>();
		}

		private void Update()
		{
			if (setting.value != (int)SettingsVideo.ActiveSettings.SunShadowQuality)
			{
				setting.value = (int)SettingsVideo.ActiveSettings.SunShadowQuality;
			}
		}

		public void Set(int value)
		{
			// The dropdown index is cast unchanged to ESunShadowQuality, so option order decides
			// the stored value.
			SettingsVideo.ActiveSettings.SunShadowQuality = (SettingsVideo.ESunShadowQuality)value;
		}
	}
}
