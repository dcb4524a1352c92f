/*
 * Mirrors SettingsVideo.ActiveSettings.SunShadowDistance in a dropdown each frame and stores the
 * picked index back into it through Set.
 */
using Assets.Scripts.UI.Elements;
using UnityEngine;

namespace Welremex.UI.SettingsMenu
{
	public class VideoSunShadowDistance : MonoBehaviour
	{
		private PipDropdown setting;

		private void Start()
		{
			setting = GetComponent<PipDropdown>();
		}

		private void Update()
		{
			if (setting.value != (int)SettingsVideo.ActiveSettings.SunShadowDistance)
			{
				setting.value = (int)SettingsVideo.ActiveSettings.SunShadowDistance;
			}
		}

		public void Set(int value)
		{
			// The dropdown index is cast unchanged to ESunShadowQuality, so option order decides
			// the stored value.
			SettingsVideo.ActiveSettings.SunShadowDistance = (SettingsVideo.ESunShadowQuality)value;
		}
	}
}
