/*
 * Settings menu that shows one of four sub-panels by index and hides the rest.
 */
using UnityEngine;

namespace Welremex.UI.SettingsMenu
{
    public class SettingsMenu : MonoBehaviour
    {
        [SerializeField]
        private SettingsVideo videoMenu;
        [SerializeField]
        private SettingsAudio audioMenu;
        [SerializeField]
        private SettingsGameplay gameplayMenu;
        [SerializeField]
        private SettingsLanguage languageMenu;

        public void SetSubMenuIndex(int index)
        {
            // Indexes 0 to 3 pick video, audio, gameplay and language. Any other value hides all
            // four panels. Each panel receives its flag, and any reloading is left to that panel.
            videoMenu.SetActive(index == 0);
            audioMenu.SetActive(index == 1);
            gameplayMenu.SetActive(index == 2);
            languageMenu.SetActive(index == 3);
        }
    }
}
