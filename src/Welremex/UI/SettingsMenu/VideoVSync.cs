/*
 * Shows the integer SettingsVideo.VSync as a dropdown index each frame and stores the selected
 * index back into it unchanged.
 */
using Assets.Scripts.UI.Elements;
using UnityEngine;

namespace Welremex.UI.SettingsMenu
{
	public class VideoVSync : MonoBehaviour
	{
		private PipDropdown setting;

		private void Start()
		{
			setting = GetComponent<PipDropdown>();
		}

		private void Update()
		{
			if (setting.value != SettingsVideo.VSync)
			{
				setting.value = SettingsVideo.VSync;
			}
		}

		public void Set(int value)
		{
			SettingsVideo.VSync = value;
		}
	}
}
