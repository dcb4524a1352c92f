/*
 * Links a slider to SettingsVideo.FieldOfView. Set rounds the slider value, so 74.6 becomes 75,
 * and shows it in numberText. Update snaps the slider back whenever the stored field of view
 * differs.
 */
using Assets.Scripts.UI.Elements;
using TMPro;
using UnityEngine;

namespace Welremex.UI.SettingsMenu
{
	public class VideoFieldOfView : MonoBehaviour
	{
		private PipSlider setting;

		public TextMeshProUGUI numberText;

		private void Start()
		{
			setting = GetComponent<PipSlider>();
		}

		private void Update()
		{
			if (SettingsVideo.FieldOfView != Mathf.RoundToInt(setting.value))
			{
				setting.value = SettingsVideo.FieldOfView;
			}
		}

		public void Set(float value)
		{
			SettingsVideo.FieldOfView = Mathf.RoundToInt(value);
			numberText.text = SettingsVideo.FieldOfView.ToString();
		}
	}
}
