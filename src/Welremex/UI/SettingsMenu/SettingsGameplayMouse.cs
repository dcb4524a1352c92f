/*
 * Mouse settings panel that links four UI controls to saved mouse options. Each setter writes one
 * value to SavedVariables.Get and calls Serialize straight away. Activating the panel reloads the
 * saved values back into the controls.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Welremex.UI.SettingsMenu
{
    public class SettingsGameplayMouse : MonoBehaviour
    {
        public Slider uiMouseSensitivity;
        public Toggle uiMouseSensitivityInvertY;
        public Slider uiMouseSmoothing;
        public Toggle uiMouseSwapAction;

        public void SetActive(bool state)
        {
            if (gameObject.activeSelf != state)
                gameObject.SetActive(state);

            // Values are refreshed only when the panel is shown. Hiding it leaves the controls as
            // they are.
            if (state)
                Reload();
        }

        public void SetSwapAction(bool val)
        {
            SavedVariables.Get.MouseSwapActions = val;
            SavedVariables.Get.Serialize();
        }

        public void SetMouseSensitivity(float s)
        {
            // The stored sensitivity is the square of the slider value, so a slider at 0.5 is
            // saved as 0.25.
            SavedVariables.Get.MouseSensitivity = Mathf.Pow(s, 2.0f);
            SavedVariables.Get.Serialize();
        }

        public void SetMouseSmoothing(float v)
        {
            SavedVariables.Get.MouseSmoothing = v;
            SavedVariables.Get.Serialize();
        }

        public void SetMouseInvert(bool val)
        {
            SavedVariables.Get.MouseInvertY = val;
            SavedVariables.Get.Serialize();
        }

        void Reload()
        {
            var v = SavedVariables.Reload();
            uiMouseSensitivityInvertY.isOn = v.MouseInvertY;
            // The square root undoes the squaring in SetMouseSensitivity, so a stored 0.25 puts
            // the slider back at 0.5.
            uiMouseSensitivity.value = Mathf.Pow(v.MouseSensitivity, 0.5f);
            uiMouseSmoothing.value = v.MouseSmoothing;
            uiMouseSwapAction.isOn = v.MouseSwapActions;
        }
    }
}
