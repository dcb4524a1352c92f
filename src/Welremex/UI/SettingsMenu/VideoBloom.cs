/*
 * Keeps this object's toggle equal to ActiveSettings.Bloom each frame. Set stores the choice until
 * SettingsVideo.Apply applies and saves it.
 */
using UnityEngine;

namespace Welremex.UI.SettingsMenu
{
	public class VideoBloom : MonoBehaviour
	{
		private Assets.Scripts.UI.Elements.PipToggle setting;

		private void Start()
		{
			setting = GetComponent<Assets.Scripts.UI.Elements.PipToggle>();
		}

		private void Update()
		{
			if (setting.isOn != SettingsVideo.ActiveSettings.Bloom)
			{
				setting.isOn = SettingsVideo.ActiveSettings.Bloom;
			}
		}

		public void Set(bool value)
		{
			SettingsVideo.ActiveSettings.Bloom = value;
		}
	}
}
