/*
 * Keeps the toggle on this object matching ActiveSettings.AmbientOcclusion every frame. Set stores
 * a new value, which is saved and used once SettingsVideo.Apply runs.
 */
using UnityEngine;

namespace Welremex.UI.SettingsMenu
{
	public class VideoAmbientOcclusion : MonoBehaviour
	{
		private Assets.Scripts.UI.Elements.PipToggle setting;

		private void Start()
		{
			setting = GetComponent<Assets.Scripts.UI.Elements.PipToggle>();
		}

		private void Update()
		{
			if (setting.isOn != SettingsVideo.ActiveSettings.AmbientOcclusion)
			{
				setting.isOn = SettingsVideo.ActiveSettings.AmbientOcclusion;
			}
		}

		public void Set(bool value)
		{
			SettingsVideo.ActiveSettings.AmbientOcclusion = value;
		}
	}
}
