/*
 * Keeps a dropdown in step with SettingsVideo.ActiveSettings.Ragdoll each frame and writes the
 * chosen index back through Set.
 */
using Assets.Scripts.UI.Elements;
using UnityEngine.UI;
using UnityEngine;

namespace Welremex.UI.SettingsMenu
{
	public class VideoRagdoll : MonoBehaviour
	{
		private PipDropdown setting;

		private void Start()
		{
			setting = GetComponent<PipDropdown>();
		}

		private void Update()
		{
			if (setting.value != (int)SettingsVideo.ActiveSettings.Ragdoll)
			{
				setting.value = (int)SettingsVideo.ActiveSettings.Ragdoll;
			}
		}

		public void Set(int value)
		{
			// The index is cast straight to ERagdoll, so option order must follow the enum's
			// values.
			SettingsVideo.ActiveSettings.Ragdoll = (SettingsVideo.ERagdoll)value;
		}
	}
}
