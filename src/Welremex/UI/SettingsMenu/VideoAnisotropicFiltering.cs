/*
 * Mirrors ActiveSettings.AnisotropicFiltering onto this object's toggle every frame. Set writes
 * back a new value, which takes effect when SettingsVideo.Apply runs.
 */
using UnityEngine;

namespace Welremex.UI.SettingsMenu
{
	public class VideoAnisotropicFiltering : MonoBehaviour
	{
		private Assets.Scripts.UI.Elements.PipToggle setting;

		private void Start()
		{
			setting = GetComponent<Assets.Scripts.UI.Elements.PipToggle>();
		}

		private void Update()
		{
			if (setting.isOn != SettingsVideo.ActiveSettings.AnisotropicFiltering)
			{
				setting.isOn = SettingsVideo.ActiveSettings.AnisotropicFiltering;
			}
		}

		public void Set(bool value)
		{
			SettingsVideo.ActiveSettings.AnisotropicFiltering = value;
		}
	}
}
