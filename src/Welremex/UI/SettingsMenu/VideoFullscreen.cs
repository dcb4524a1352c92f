/*
 * Keeps this object's toggle equal to SettingsVideo.FullScreen. Set changes that flag, which
 * ApplyResolution uses when Apply runs.
 */
using UnityEngine;

namespace Welremex.UI.SettingsMenu
{
	public class VideoFullscreen : MonoBehaviour
	{
		private Assets.Scripts.UI.Elements.PipToggle setting;

		private void Start()
		{
			setting = GetComponent<Assets.Scripts.UI.Elements.PipToggle>();
		}

		private void Update()
		{
			if (setting.isOn != SettingsVideo.FullScreen)
			{
				setting.isOn = SettingsVideo.FullScreen;
			}
		}

		public void Set(bool value)
		{
			SettingsVideo.FullScreen = value;
		}
	}
}
