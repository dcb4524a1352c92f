/*
 * Gamepad settings panel with one sensitivity slider, using the same square-on-save and
 * root-on-load mapping as the mouse panel.
 */
using Assets.Scripts.UI.Elements;
using UnityEngine;

namespace Welremex.UI.SettingsMenu
{
    public class SettingsGameplayPad : MonoBehaviour
    {
        public PipSlider uiGameplaySensitivity;

        public void SetActive(bool state)
        {
            if (gameObject.activeSelf != state)
                gameObject.SetActive(state);

            if (state)
                Reload();
        }

        public void SetGamepadSensitivity(float s)
        {
            // Squared before storing, so a slider value of 0.8 is saved as 0.64.
            SavedVariables.Get.GamepadSensitivity = Mathf.Pow(s, 2.0f);
            SavedVariables.Get.Serialize();
        }


        void Reload()
        {
            var v = SavedVariables.Reload();

            uiGameplaySensitivity.value = Mathf.Pow(v.GamepadSensitivity, 0.5f);
        }
    }
}
