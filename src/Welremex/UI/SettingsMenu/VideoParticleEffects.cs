/*
 * Keeps this object's toggle in step with ActiveSettings.ParticleEffects every frame. Set stores a
 * new value, which Export saves when SettingsVideo.Apply runs.
 */
using UnityEngine;

namespace Welremex.UI.SettingsMenu
{
	public class VideoParticleEffects : MonoBehaviour
	{
		private Assets.Scripts.UI.Elements.PipToggle setting;

		private void Start()
		{
			setting = GetComponent<Assets.Scripts.UI.Elements.PipToggle>();
		}

		private void Update()
		{
			if (setting.isOn != SettingsVideo.ActiveSettings.ParticleEffects)
			{
				setting.isOn = SettingsVideo.ActiveSettings.ParticleEffects;
			}
		}

		public void Set(bool value)
		{
			SettingsVideo.ActiveSettings.ParticleEffects = value;
		}
	}
}
