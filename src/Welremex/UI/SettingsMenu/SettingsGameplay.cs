/*
 * Gameplay settings page showing one of three sub-panels: pad, mouse or the general tab. Each
 * setter activates one and hides the other two, and enabling the page always returns to the
 * general tab.
 */
using Newtonsoft.Json;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Welremex.UI.SettingsMenu
{
    public class SettingsGameplay : MonoBehaviour
    {
        public SettingsGameplayPad GameplayPad;
        public SettingsGameplayMouse GameplayMouse;
        public SettingsGameplayTab GameplayTab;

        private void OnEnable() => SetGameplayTab();

        /// <summary>
        /// Only changes the active state when it differs.
        /// </summary>
        public void SetActive(bool state)
        {
            if (gameObject.activeSelf != state)
                gameObject.SetActive(state);
        }

        public void SetGameplayTab()
        {
            GameplayPad.SetActive(false);
            GameplayMouse.SetActive(false);
            GameplayTab.SetActive(true);
        }

        public void SetMouseSettings()
        {
            GameplayPad.SetActive(false);
            GameplayMouse.SetActive(true);
            GameplayTab.SetActive(false);
        }

        public void SetKeyMappingSettings()
        {
            GameplayPad.SetActive(true);
            GameplayMouse.SetActive(false);
            GameplayTab.SetActive(false);
        }
    }
}
