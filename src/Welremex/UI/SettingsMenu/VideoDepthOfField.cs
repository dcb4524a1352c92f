/*
 * Mirrors ActiveSettings.DepthOfField onto this object's toggle every frame. Set records a new
 * value, which SettingsVideo.Apply later applies and saves.
 */
using UnityEngine;

namespace Welremex.UI.SettingsMenu
{
	public class VideoDepthOfField : MonoBehaviour
	{
		private Assets.Scripts.UI.Elements.PipToggle setting;

		private void Start()
		{
			setting = GetComponent<Assets.Scripts.UI.Elements.PipToggle>();
		}

		private void Update()
		{
			if (setting.isOn != SettingsVideo.ActiveSettings.DepthOfField)
			{
				setting.isOn = SettingsVideo.ActiveSettings.DepthOfField;
			}
		}

		public void Set(bool value)
		{
			SettingsVideo.ActiveSettings.DepthOfField = value;
		}
	}
}
